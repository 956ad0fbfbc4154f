/*
 * xUnit tests that drive StandWorld through its text commands and check the plug-ins' messages and
 * what "show" prints. Start points the config folder at a temp directory, can write the
 * ArmorStandSwap section first, and builds a world with console output captured. Run feeds command
 * lines and returns what they printed. Dispose closes the world, puts Application.platform back
 * and deletes the folder, so no test sees another's loaded plug-ins, platform or config.
 */
using System;
using System.IO;
using BepInEx;
using BrasaVo.Core;
using BrasaVo.Example;
using UnityEngine;
using Xunit;

namespace BrasaVo.Tests
{
    // One class, so the tests, which share the patch, Time and the local player, run one at a time.
    public class StandSwapTests : IDisposable
    {
        // HelmetBronze hung on slot 0 from the hotbar, HelmetLeather worn.
        private static readonly string[] HelmetOnStand =
            { "wear HelmetLeather Helmet", "carry HelmetBronze Helmet", "use 0 HelmetBronze" };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Saved because one theory changes this static value.
        /// </summary>
        private readonly RuntimePlatform _platform = Application.platform;
        private StandWorld _world;

        /// <summary>
        /// The name is the plug-in's GUID plus ".cfg", as BaseUnityPlugin builds it.
        /// </summary>
        private string ConfigFile => Path.Combine(_dir, "com.brasavo.armorstandswap.cfg");

        private void Start(string config = null)
        {
            // Set before the world exists, because the plug-ins read it in their constructors when
            // the loader adds them.
            Paths.ConfigPath = _dir;
            // With the header, Bind finds the key, e.g. "Enabled = false" under [ArmorStandSwap].
            if (config != null) File.WriteAllText(ConfigFile, "[ArmorStandSwap]\n" + config + "\n");
            // Load messages are captured and thrown away.
            Capture(() => _world = new StandWorld());
        }

        private string Run(params string[] lines) => Capture(() => Array.ForEach(lines, _world.Run));

        private static string Capture(Action act)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Restoring in finally keeps a failing test from leaving the console redirected.
            try { act(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        public void Dispose()
        {
            _world?.Close();
            Application.platform = _platform;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void LoadingWritesTheConfigAndPatchesTheStand()
        {
            Start();
            string config = File.ReadAllText(ConfigFile);
            // Written on first load as defaults; Convert.ToString(true) gives "True".
            Assert.Contains("Enabled = True", config);
            Assert.Contains("FullSwapModifier = Alt", config);
            Assert.Contains("HoldSeconds = 1", config);
            // The game does nothing on an empty stand; the patch answers.
            Assert.Contains("block or hold Alt while", Run("down 0", "up"));
        }

        [Fact]
        public void AQuickPressSwapsTheMatchingPiecesAndHandsOverTheWeapon()
        {
            Start();
            Run(HelmetOnStand);
            // The release comes 0.5 s after the press, under the one-second hold, so the press
            // counts as quick.
            string said = Run("wear SwordIron OneHandedWeapon", "down 0", "wait 0.5", "up", "show");
            Assert.Contains("Swapped 2 pieces with the stand", said);
            Assert.Contains("stand: 0 HelmetLeather, 1 -, 2 -, 3 -, 4 -, 5 SwordIron, 6 -", said);
            Assert.Contains("worn: helmet HelmetBronze, chest -", said);
            // The newline right after "0,0*" shows that the bronze helmet is the only thing left
            // in the inventory.
            Assert.Contains("inventory: 31 free, HelmetBronze 0,0*" + Environment.NewLine, said);
        }

        [Theory]
        [InlineData("block on")]
        [InlineData("key Alt on")]
        public void AFullSwapAlsoFillsTheEmptySlots(string fullSwap)
        {
            Start();
            // Slot 3 is the empty shoulder slot, yet both worn pieces go to their own slots, and
            // 32 free shows that both left the inventory.
            string said = Run("wear HelmetLeather Helmet", "wear ArmorLeatherChest Chest", fullSwap, "down 3", "up", "show");
            Assert.Contains("Swapped 2 pieces", said);
            Assert.Contains("stand: 0 HelmetLeather, 1 ArmorLeatherChest, 2 -", said);
            Assert.Contains("inventory: 32 free", said);
        }

        [Fact]
        public void AFullSwapLeavesAnItemTheDatabaseNoLongerKnows()
        {
            Start();
            Run(HelmetOnStand);
            GameObject bronze = ObjectDB.instance.m_items.Find(p => p.name == "HelmetBronze");
            // With the prefab gone, the stand's hash finds nothing, so the helmet stays put and is
            // shown again once it is added back.
            ObjectDB.instance.m_items.Remove(bronze);
            Run("block on", "down 0", "up");
            ObjectDB.instance.m_items.Add(bronze);
            string said = Run("show");
            Assert.Contains("stand: 0 HelmetBronze", said);
            Assert.Contains("worn: helmet HelmetLeather", said);
        }

        [Fact]
        public void ALongHoldLetsTheGameDropThePiece()
        {
            Start();
            Run(HelmetOnStand);
            // Ten frames reach the one-second hold, so the stand's own handling drops the piece.
            string said = Run("down 0", "wait 1", "up", "show");
            Assert.DoesNotContain("Swapped", said);
            Assert.Contains("stand: 0 -", said);
            Assert.Contains("worn: helmet HelmetLeather", said);
            Assert.Contains("ground: HelmetBronze", said);
        }

        [Fact]
        public void WhenDisabledAPressGoesToTheGame()
        {
            Start("Enabled = false");
            Run(HelmetOnStand);
            // With the plug-in off, E reaches the stand, which drops its piece.
            Assert.Contains("ground: HelmetBronze", Run("down 0", "up", "show"));
        }

        [Fact]
        public void AHotbarUseAndAWardedPressGoToTheGame()
        {
            Start();
            string hung = Run(HelmetOnStand) + Run("show");
            Assert.Contains("stand: 0 HelmetBronze", hung);
            Assert.Contains("worn: helmet HelmetLeather", hung);

            string said = Run("ward on", "down 0", "up", "show");
            // The output must start with "stand:" and match the earlier state, so the warded press
            // printed nothing and changed nothing.
            Assert.Equal(hung.Substring(hung.IndexOf("stand:")), said);
        }

        [Fact]
        public void AfterUnloadingAPressGoesToTheGame()
        {
            Start();
            Run(HelmetOnStand);
            // Destroying the loader's object unloads the plug-ins before the press.
            _world.Close();
            Assert.Contains("ground: HelmetBronze", Run("down 0", "up", "show"));
        }

        [Fact]
        public void ASwapIsRefusedWholeWithoutEnoughFreeCells()
        {
            Start();
            Run(HelmetOnStand);
            Run("carry ArmorBronzeChest Chest", "use 1 ArmorBronzeChest");
            // The worn helmet and 30 Stones fill 31 of the 8 by 4 cells, leaving 1 while the swap
            // needs 2.
            for (int i = 0; i < 30; i++) Run("carry Stone Material");
            string said = Run("down 0", "up", "show");
            Assert.Contains("You need 2 free inventory slots to swap (1 for pieces", said);
            Assert.Contains("stand: 0 HelmetBronze, 1 ArmorBronzeChest, 2 -", said);
            Assert.Contains("worn: helmet HelmetLeather, chest -", said);
            Assert.Contains("inventory: 1 free, HelmetLeather 0,0*", said);
        }

        [Theory]
        [InlineData(null, RuntimePlatform.OSXPlayer, "block off", "block or hold Option while")]
        [InlineData("FullSwapModifier = None", RuntimePlatform.LinuxPlayer, "block off", "empty: block while")]
        [InlineData(null, RuntimePlatform.LinuxPlayer, "block on", "Nothing to swap")]
        public void AnEmptyStandSaysHowToFillIt(string config, RuntimePlatform platform, string block, string text)
        {
            Start(config);
            Application.platform = platform;
            Assert.Contains(text, Run(block, "down 0", "up"));
        }

        [Fact]
        public void AHeldItemNoSlotTakesIsReported()
        {
            Start();
            // A tool goes to the right-hand field, and slot 5, the right hand, doesn't take tools.
            Assert.Contains("no free slot for what you are holding", Run("wear Hammer Tool", "down 5", "up"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void APressIsDroppedWhenThePlayerDiesOrTheStandGoes(bool playerDies)
        {
            Start();
            Run(HelmetOnStand);
            Run("down 0");
            // Changed between press and release, so the release finds no live player or stand.
            if (playerDies) _world.Player.m_health = 0f;
            else UnityEngine.Object.Destroy(_world.Stand.gameObject);
            string said = Run("up", "show");
            Assert.DoesNotContain("Swapped", said);
            Assert.Contains("worn: helmet HelmetLeather", said);
        }

        [Fact]
        public void RequireApiRefusesAHigherLevel()
        {
            Start();
            bool met = true;
            // Asks for one level more than Core offers, 3 against 2.
            string said = Capture(() => met = CorePlugin.RequireApi("Later Plugin", CorePlugin.Api + 1));
            Assert.False(met);
            Assert.Contains("[Error:BrasaVo Core] Later Plugin needs BrasaVo Core API 3", said);
        }

        [Fact]
        public void TextsFillTheirArgumentsAndKeepUnknownKeys()
        {
            Start();
            Assert.Equal("You need 3 free inventory slots to swap (2 for pieces with nothing going back)",
                Texts.Get("brasavo_stand_need_slots", "3", "2"));
            Assert.Equal("brasavo_no_such_text", Texts.Get("brasavo_no_such_text"));
        }
    }
}
