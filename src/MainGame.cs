/*
 * Game host for the XNA framework. It sets up the window and singletons, loads content and menus,
 * and each frame runs one branch of a state machine over EGameState. Menu states pass selected
 * items to HandleMenuSelection, which runs the item's actions in order and may change the state or
 * the current menu. PLAYER_SELECT hands control to the player manager, PLAYING updates the game
 * logic and HUD until the round ends, and RESULTS waits for the results screen before starting
 * another round or returning to the main menu. Draw always passes the current HUD and menu to the
 * renderer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Connexus
{
    public class MainGame : Game
    {
        public enum EGameState
        {
            PLAYING,
            MAIN_MENU,
            IN_GAME_MENU,
            PLAYER_SELECT,
            RESULTS,
        }

        public MainGame()
        {
            graphics = new GraphicsDeviceManager(this);

            // The default size our game supports is 800x600.
            graphics.PreferredBackBufferWidth = Renderer.ViewWidth;
            graphics.PreferredBackBufferHeight = Renderer.ViewHeight;
            graphics.IsFullScreen = Renderer.IsFullScreen;
            Content.RootDirectory = "Content";

            GameState = EGameState.MAIN_MENU;

            // Pad state from the previous frame, read and updated by the pause check in Update.
            PreviousState = new Utilities.PadState();
            PreviousState.Reset();
        }

        protected override void Initialize()
        {
            // The logic and renderer are singletons because they don't need
            // to be copyable and it's just easier this way.
            GameLogic = Logic.Get();
            GameRenderer = Renderer.Get();
            GameHUD = new GUIHUD();

            // It'd be nice if they could be singletons as much as possible,
            // but we need to pass the instance into the renderer anyway,
            // the renderer needs it later on in LoadContent. Additionally,
            // we need to pass the renderer into the logic so it can easily
            // send off events, this also makes sure data is only loaded once.
            GameRenderer.Initialize(GameLogic);
            GameLogic.Initialize(GameRenderer);

            base.Initialize();
        }

        protected override void LoadContent()
        {
			// The device is set before the renderer loads its content.
			GameRenderer.SetDevice(graphics.GraphicsDevice);
			
			// Load all our renderer data, it knows how to do this from the last
			// time we called Init()
			GameRenderer.LoadContent(Content);

            MenuManager.Get().LoadContent(Content, graphics.GraphicsDevice);

            // Menus are loaded before GetMenu below asks for one by name.
            MenuManager.Get().LoadMenus("Content\\Menu\\MainMenu.xml");
            MenuManager.Get().LoadMenus("Content\\Menu\\TutorialMenu.xml");
            MenuManager.Get().LoadMenus("Content\\Menu\\HowToPlaymenu.xml");
            MenuManager.Get().LoadMenus("Content\\Menu\\SinglePlayerMenu.xml");
            MenuManager.Get().LoadMenus("Content\\Menu\\MultiplayerMenu.xml");
            PlayerManager.Get().LoadContent(Content);
            Results.Get().LoadContent(Content);

            // Set the initial menu to the main menu
            GameMenu = MenuManager.Get().GetMenu("MainMenu");
            GameMenu.Reset();
            DataCollector.Get().LoadContent();
            SoundManager.Get().LoadMusic("Content\\Audio\\MusicData.xml");

            // The HUD looks its frames up from the menu manager, so it is initialized after the
            // menu content is loaded.
            GameHUD.Initialize(MenuManager.Get(), GameLogic);

            if(DataCollector.Get().GetBool("MusicOn") == true)
                SoundManager.Get().PlayMusic("ConnexusPlaylist");
        }

        protected override void UnloadContent()
        {
			GameRenderer.UnloadContent();
        }

        protected override void Update(GameTime gameTime)
        {
            if (GameState == EGameState.MAIN_MENU || GameState == EGameState.IN_GAME_MENU)
            {
                // A non-null result means an item was selected this frame.
                MenuItem result = GameMenu.Update(gameTime);
                if (result != null)
                    HandleMenuSelection(result, gameTime);
            }
            else if (GameState == EGameState.PLAYER_SELECT)
            {
                PlayerManager.EPlayerSelectResult result = PlayerManager.Get().UpdatePlayerSelect(gameTime, GameLogic);

                // BACK returns to the main menu; DONE resets the board, clears player input and
                // starts play.
                if (result == PlayerManager.EPlayerSelectResult.BACK)
                {
                    GameState = EGameState.MAIN_MENU;
                    GameMenu.Reset();
                    SoundManager.Get().PlaySound("error2");
                }
                else if (result == PlayerManager.EPlayerSelectResult.DONE)
                {
                    GameLogic.Reset();
                    GameState = EGameState.PLAYING;
                    PlayerManager.Get().ClearInput();
                    SoundManager.Get().PlaySound("doubleblip");
                }
            }
            else if (GameState == EGameState.PLAYING)
            {
                // Check for pause
                bool rightBumper = false;
                bool start = false, back = false, leftBumper = false;
                // Only pad 0 is checked; PreviousState carries its state between frames.
                Utilities.CheckExtraButtons(0, out start, out back, out leftBumper, out rightBumper, ref PreviousState);

                if (start || back)
                {
                    // Go to the Pause Menu on start press
                    GameState = EGameState.IN_GAME_MENU;
                    GameMenu = MenuManager.Get().GetMenu("PauseMenu");
                    SoundManager.Get().PlaySound("blip2");
                    GameMenu.Reset();
                    PreviousState.Reset();
                }
                else
                {
                    GameLogic.Update(gameTime);
                    // Check for win/loss conditions
                    if (GameLogic.IsActive() == false)
                    {
                        GameState = EGameState.RESULTS;
                        Results.Get().BeginResults();
                    }
                }
                // The HUD text is refreshed on every PLAYING frame, including the one that opens
                // the pause menu or ends the round.
                GameHUD.Update(gameTime);
            }
            else if (GameState == EGameState.RESULTS)
            {
                bool transition = Results.Get().Update(gameTime);

                // Perform menu transition once delay finishes
                if (transition)
                {
                    DataCollector data = DataCollector.Get();
                    // Rounds continue until the saved RoundCount reaches NumberOfRounds.
                    if (data.GetInt("RoundCount") >= data.GetInt("NumberOfRounds"))
                    {
                        Results.Get().ResetResults();
                        GameState = EGameState.MAIN_MENU;
                        GameMenu = MenuManager.Get().GetMenu("MainMenu");
                        GameMenu.Reset();
                    }
                    else
                    {
                        GameState = EGameState.PLAYING;
                        // Reset the playing grid for the next round and go in order.
                        GameLogic.Reset();
                        // The starting player rotates with the round count. Example: 3 players and
                        // RoundCount 1 give Turn 2; RoundCount 3 gives Turn 1.
                        GameLogic.Turn = ((data.GetInt("RoundCount")) % GameLogic.NumPlayers) + 1;
                        // The highlight follows the new turn; CurrentTurn is read after Turn has
                        // been set.
                        GameRenderer.SetHighlightColor(GameLogic.CurrentTurn);
                    }
                }
            }
            // Sound is updated every frame, whatever the state.
            SoundManager.Get().Update(gameTime);
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
			GameRenderer.Draw(gameTime, GameHUD, GameMenu);

			base.Draw(gameTime);
        }

        /// <summary>
        /// Actions and Datas are parallel lists: Datas[i] is the parameter of Actions[i]. Actions
        /// run in list order, so one item can chain several.
        /// </summary>
        private void HandleMenuSelection(MenuItem item, GameTime time)
        {
            string command = "";
            string param = "";
            for (int i = 0; i < item.Actions.Count; ++i)
            {
                command = item.Actions[i];
                param = item.Datas[i];

                if (command == "Quit")
                {
                    Results.Get().ResetResults();
                    DataCollector.Get().SaveData();
                    Exit();
                }
                else if (command == "Start")
                {
                    // Start clears AIBattle, which the AIBattle command sets.
                    DataCollector.Get().SetValue("AIBattle", false);
                    GameLogic.Reset();
                    GameState = EGameState.PLAYING;
                    PlayerManager.Get().ClearInput();
                }
                else if (command == "NewMenu")
                {
                    // We hit a sub-menu, load it up!
                    Menu subMenu = MenuManager.Get().GetMenu(param);
                    // NewMenu links the new menu back to the current one, so Break returns here.
                    if (subMenu != null)
                    {
                        subMenu.PreviousMenu = GameMenu;
                        GameMenu = subMenu;
                    }
                }
                else if (command == "SwitchMenu")
                {
                    // We hit a sub-menu, load it up!
                    Menu subMenu = MenuManager.Get().GetMenu(param);
                    // SwitchMenu passes on the current menu's back link instead, so Break skips
                    // the menu being replaced.
                    if (subMenu != null)
                    {
                        subMenu.PreviousMenu = GameMenu.PreviousMenu;
                        GameMenu = subMenu;
                    }
                }
                else if (command == "SubMenu")
                {
                    Menu subMenu = MenuManager.Get().GetMenu(param);
                    if (subMenu != null)
                    {
                        // A sub-menu is attached to the current menu rather than replacing it.
                        GameMenu.SubMenu = subMenu;
                        InSubMenu = true;
                    }
                }
                else if (command == "Break")
                {
                    // Break first closes an open sub-menu. Otherwise it goes back one menu if a
                    // link exists, and does nothing at the top.
                    if (InSubMenu)
                    {
                        InSubMenu = false;
                        GameMenu.SubMenu = null;
                    }
                    else if (GameMenu.PreviousMenu != null)
                        GameMenu = GameMenu.PreviousMenu;
                }
                else if (command == "SetParam")
                {
                    GameLogic.SetParam(param);
                }
                else if (command == "SetInt")
                {
                    // param has the form name:value and must contain a colon; it is split at the
                    // first one. Example: "NumberOfRounds:3" stores 3 under NumberOfRounds. A
                    // non-numeric value makes Convert.ToInt32 throw FormatException.
                    int split = param.IndexOf(':');
                    string dataName = param.Substring(0, split);
                    int dataValue = Convert.ToInt32(param.Substring(split + 1));
                    DataCollector.Get().SetValue(dataName, dataValue);
                }
                else if (command == "SetBool")
                {
                    int split = param.IndexOf(':');
                    string dataName = param.Substring(0, split);
                    // Same name:value form; Convert.ToBoolean accepts "True" or "False" in any
                    // letter case.
                    bool dataValue = Convert.ToBoolean(param.Substring(split + 1));
                    DataCollector.Get().SetValue(dataName, dataValue);
                }
                else if(command == "SetMusic")
                {
                    SoundManager.Get().StopMusic();

                    // Music always stops first; an empty param or "None" leaves it off.
                    if(param != "" && param != "None")
                        SoundManager.Get().PlayMusic(param);
                }
                else if(command == "SetGlowColor")
                {
                    Renderer.Get().ChangeGlowColor(time, Convert.ToInt32(param));
                }
				else if(command == "Resume")
				{
					GameState = EGameState.PLAYING;
                    PlayerManager.Get().ClearInput();
				}
                else if (command == "MainMenu")
                {
                    GameState = EGameState.MAIN_MENU;
                    GameMenu = MenuManager.Get().GetMenu("MainMenu");
                    Results.Get().ResetResults();
                    GameMenu.Reset();
                }
                else if(command == "PlayerSelect")
                {
                    GameState = EGameState.PLAYER_SELECT;
                }
                else if (command == "ResetPlayers")
                {
                    PlayerManager.Get().ResetPlayers();
                }
                else if(command == "ResetSaveData")
                {
                    DataCollector.Get().ResetData();
                }
                else if(command == "AIBattle")
                {
                    // AI battle mode turns sound off and zeroes the win counters of all four
                    // player slots before player selection.
                    DataCollector.Get().SetValue("AIBattle", true);
                    DataCollector.Get().SetValue("SoundEnabled", false);
                    DataCollector.Get().SetValue("PlayerWins1", 0);
                    DataCollector.Get().SetValue("PlayerWins2", 0);
                    DataCollector.Get().SetValue("PlayerWins3", 0);
                    DataCollector.Get().SetValue("PlayerWins4", 0);
                    GameState = EGameState.PLAYER_SELECT;
                }
            }
        }

        // Used to update the renderer, stores data about our game.
        private GraphicsDeviceManager graphics;

        private Logic GameLogic;
        private Renderer GameRenderer;
        /// <summary>
        /// Static and public, so the current state can be read without an instance.
        /// </summary>
        public static EGameState GameState;

        // UI stuff
        private Menu GameMenu;
        /// <summary>
        /// True while a sub-menu is attached to GameMenu; Break uses it to choose between closing
        /// the sub-menu and going back a menu.
        /// </summary>
        private bool InSubMenu = false;
        private GUIHUD GameHUD;
        private Utilities.PadState PreviousState;
    }
}
