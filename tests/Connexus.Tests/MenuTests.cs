using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Connexus.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        // What MainGame.HandleMenuSelection carries out, and what the player-select screen does.
        static readonly string[] GameActions = { "", "Quit", "Start", "NewMenu", "SwitchMenu", "SubMenu", "Break", "SetParam", "SetInt",
            "SetBool", "SetMusic", "SetGlowColor", "Resume", "MainMenu", "PlayerSelect", "ResetPlayers", "ResetSaveData", "AIBattle" };
        static readonly string[] PlayerSelectActions = { "ChooseType", "ChooseName", "ChooseColor", "SetParam", "SetName", "SetColor", "Break", "Done" };

        [Fact]
        public void EveryMenuTargetExistsAndEveryActionIsOneTheGameCarriesOut()
        {
            string[] files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Content", "Menu"), "*.xml");
            Assert.Equal(6, files.Length);
            foreach (string file in files)
            {
                string[] known = Path.GetFileName(file) == "PlayerSelect.xml" ? PlayerSelectActions : GameActions;
                foreach (XElement element in XDocument.Load(file).Descendants().Where(e => e.Name == "Item" || e.Name == "ActionElement"))
                {
                    string action = (string)element.Attribute("Action") ?? "";
                    string data = (string)element.Attribute("Data") ?? "";
                    Assert.Contains(action, known);
                    if (action == "NewMenu" || action == "SwitchMenu" || action == "SubMenu")
                        Assert.NotNull(MenuManager.Get().GetMenu(data));
                }
            }
            foreach (string menu in new[] { "MainMenu", "PauseMenu", "ChooseType", "ChooseName", "ChooseColor", "PlayerSelect" })
                Assert.NotNull(MenuManager.Get().GetMenu(menu));
            foreach (string frame in new[] { "ScoreFrame", "ControlsFrame", "ResultsFrame" })
                Assert.NotNull(MenuManager.Get().GetFrame(frame));
        }
    }
}
