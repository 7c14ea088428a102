using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using System.Threading;
using System.Reflection;

namespace Connexus
{
	/// <summary>
	/// Manages player selection and control.
	/// </summary>
	class PlayerManager
	{
		/// <summary>
		/// Singleton pointer.
		/// </summary>
		private static PlayerManager Self = null;
		
		private int MaxPlayerCount = 4;
		
		private int MinPlayerCount = 2;
		
		
		/// <summary>
		/// The actual player controllers.
		/// </summary>
		public ConnexusPlayer[] PlayerControllers;
		
		/// <summary>
		/// Previous input state to reset after player slot selection finishes.
		/// </summary>
		private Utilities.PadState PreviousState;
		
		private Menu PlayerTypeMenu;
		private Menu PlayerColorMenu;
		private Menu PlayerNameMenu;
		private Menu PlayerSelectMenu;
		
		/// <summary>
		/// Result of an item selected from PlayerSelectMenu.
		/// </summary>
		private MenuItem SelectedItem;
		
		public string[] PlayerName;
		private string[] PlayerColor;
		private string[] PlayerType;
		
		/// <summary>
		/// Which player slot we're currently selecting.
		/// </summary>
		private int SelectedPlayer = 1;
		
		/// <summary>
		/// Enumeration of results while selecting players.
		/// </summary>
		public enum EPlayerSelectResult
		{
			NOTHING,
			DONE,
			BACK
		}
		
		/// <summary>
		/// Initialize the object.
		/// </summary>
		private PlayerManager()
		{
			// Holds one controller per slot, so slot numbers 1..MaxPlayerCount map to indexes
			// 0..MaxPlayerCount-1.
			PlayerControllers = new ConnexusPlayer[ MaxPlayerCount ];
			
			for (int i = 0; i < MaxPlayerCount; i++)
			{
				// Every slot starts as a human controller; SetPlayerType later replaces it by
				// class name.
				PlayerControllers[ i ] = new HumanPlayer();
				PlayerControllers[i].PlayerSlot = i + 1;
			}
			
			// Runs after the array is filled because ClearInput walks PlayerControllers and would
			// fail on a null array.
			ClearInput();
		}
		
		/// <summary>
		/// Get the SingletonPattern pointer
		/// </summary>
		public static PlayerManager Get()
		{
			if (Self == null)
			{
				Self = new PlayerManager();
			}
			
			return Self;
		}
		
		/// <summary>
		/// Clear current input.
		/// </summary>
		public void ClearInput()
		{
			for (int i = 0; i < PlayerControllers.Length; i++)
			{
				if (PlayerControllers[i] is HumanPlayer)
				{
					PlayerControllers[i].NewTurn(Logic.Get());
				}
			}
			
			PreviousState.Reset();
		}
		
		/// <summary>
		/// Loads the player names.
		/// </summary>
		public void LoadContent( ContentManager content )
		{
			MenuManager.Get().LoadMenus("Content\\Menu\\PlayerSelect.xml");
			PlayerTypeMenu = MenuManager.Get().GetMenu("ChooseType");
			PlayerNameMenu = MenuManager.Get().GetMenu("ChooseName");
			PlayerColorMenu = MenuManager.Get().GetMenu("ChooseColor");
			PlayerSelectMenu = MenuManager.Get().GetMenu("PlayerSelect");
			
			PlayerName = new string[MaxPlayerCount];
			PlayerColor = new string[MaxPlayerCount];
			PlayerType = new string[MaxPlayerCount];
			
			for (int i = 0; i < MaxPlayerCount; i++)
			{
				
				PlayerName[i] = "Player " + (i + 1);
			}
			
			PlayerType[0] = "HumanPlayer";
			PlayerType[1] = "HumanPlayer";
			PlayerType[2] = "None";
			PlayerType[3] = "None";
			PlayerColor[0] = "Red";
			PlayerColor[1] = "Blue";
			PlayerColor[2] = "Green";
			PlayerColor[3] = "Orange";
		}
		
		public void SetPlayerType(int player, string className)
		{
			// Looks the class up by its short name among this assembly's types, so a type name
			// read from menu data can become a controller.
			Type[] types = Assembly.GetExecutingAssembly().GetTypes();
			bool gotIt = false;
			
			foreach(Type T in types)
			{
				if (T.IsClass)
				{
					// Matches both namespaced and nested class names. If several classes share the
					// short name, the last one found wins.
					if (T.FullName.EndsWith("." + className) || T.FullName.EndsWith("+" + className))
					{
						object o = Activator.CreateInstance(T);
						// Throws if the matched class is not a ConnexusPlayer or has no
						// parameterless constructor.
						PlayerControllers[player - 1] = (ConnexusPlayer)o;
						PlayerControllers[player - 1].PlayerSlot = player;
						gotIt = true;
					}
				}
			}
			
			// Any name with no matching class, such as "None" unless a class of that name exists,
			// falls back to a human controller.
			if (gotIt == false)
			{
				PlayerControllers[player - 1] = new HumanPlayer();
				PlayerControllers[player - 1].PlayerSlot = player;
			}
		}
		
		public void NewTurn(Logic logic, int player)
		{
			// Player numbers are 1-based here, so player 1 uses PlayerControllers[0].
			PlayerControllers[ player - 1 ].NewTurn(logic);
		}
		
		/// <summary>
		/// Reset players to the default.
		/// </summary>
		public void ResetPlayers()
		{
			SetPlayerType(1, "HumanPlayer");
			SetPlayerType(2, "HumanPlayer");
			SetPlayerType(3, "None");
			SetPlayerType(4, "None");
		}
		
		
		private int ThreadPlayerIndex;
		private Thread DecideThread = null;
		private Thread StaleThread = null;
		/// <summary>
		/// Process a single frame with the given logic.
		/// </summary>
		public void Decide(Logic logic, int player, ref int cursorX, ref int cursorY, out bool place, out bool rotateCW, out bool rotateCCW, out bool pass)
		{
			// Only one background decision is read at a time. A thread left over from another
			// player's turn is left to finish on its own, and its result is never read.
			if (player != ThreadPlayerIndex)
			{
				if (DecideThread != null)
				{
					StaleThread = DecideThread;
					DecideThread = null;
				}
			}
			
			// Non-threaded controllers answer within the same frame through the ref and out
			// parameters.
			if (!PlayerControllers[ player - 1 ].IsThreaded())
			{
				PlayerControllers[ player - 1 ].Decide(logic, ref cursorX, ref cursorY, out place, out rotateCW, out rotateCCW, out pass);
			}
			else
			{
				if (DecideThread != null)
				{
					// While the thread is still working, the cursor follows its progress but no
					// action is reported.
					if (DecideThread.IsAlive)
					{
						cursorX = PlayerControllers[ player - 1 ].ThreadReturn.CursorX;
						cursorY = PlayerControllers[ player - 1 ].ThreadReturn.CursorY;
						place = false; rotateCW = false; rotateCCW = false; pass = false;
					}
					else
					{
						///// Thread is done, clean it up
						cursorX = PlayerControllers[ player - 1 ].ThreadReturn.CursorX; 
						cursorY = PlayerControllers[ player - 1 ].ThreadReturn.CursorY;
						place = PlayerControllers[ player - 1 ].ThreadReturn.Place;
						rotateCW = PlayerControllers[ player - 1 ].ThreadReturn.RotateCW;
						rotateCCW = PlayerControllers[ player - 1 ].ThreadReturn.RotateCCW;
						pass = PlayerControllers[ player - 1 ].ThreadReturn.Pass;
						// Clearing the thread means the next call for a threaded player starts a
						// new decision.
						DecideThread = null;
					}
				}
				else if (StaleThread != null && StaleThread.IsAlive)
				{
					// A controller never decides twice at once: the new decision waits for the
					// left-over one to end.
					place = false; rotateCW = false; rotateCCW = false; pass = false;
				}
				else
				{ 
					///// Thread doesn't exist, start it up
					DecideThread = new Thread(PlayerControllers[ player - 1 ].Decide);
					DecideThread.IsBackground = true;
					DataCollector Data = DataCollector.Get();
					if (Data.GetBool("HighThreadPriority"))
						DecideThread.Priority = ThreadPriority.AboveNormal;
					else
						DecideThread.Priority = ThreadPriority.BelowNormal;
					
					// Seeds the shared return block before Start so the thread begins from the
					// current cursor with all actions cleared.
					PlayerControllers[ player - 1 ].ThreadReturn.LogicRef = logic;
					PlayerControllers[ player - 1 ].ThreadReturn.CursorX = cursorX;
					PlayerControllers[ player - 1 ].ThreadReturn.CursorY = cursorY;
					PlayerControllers[ player - 1 ].ThreadReturn.Pass = false;
					PlayerControllers[ player - 1 ].ThreadReturn.Place = false;
					PlayerControllers[ player - 1 ].ThreadReturn.RotateCCW = false;
					PlayerControllers[ player - 1 ].ThreadReturn.RotateCW = false;
					DecideThread.Start();
					// Busy-waits until the thread has started, so the IsAlive check on the next
					// frame cannot mistake a thread that has not started yet for a finished one.
					while(DecideThread.ThreadState == ThreadState.Unstarted)
					{
					}
					// Remembered so a later call for a different player leaves this thread unread.
					ThreadPlayerIndex = player;
					place = false; pass = false; rotateCCW = false; rotateCW = false;
				}
			}
		}
		
		/// <summary>
		/// Runs the PlayerSelect menu, with the chooser menus as its sub-menus, for one frame.
		/// </summary>
		public EPlayerSelectResult UpdatePlayerSelect(GameTime gameTime, Logic logic)
		{
			SelectedItem = PlayerSelectMenu.Update(gameTime);
			EPlayerSelectResult result = EPlayerSelectResult.NOTHING;
			if (SelectedItem != null)
				result = SelectPlayerItem(SelectedItem, logic);

			foreach (MenuItem item in PlayerSelectMenu.Items)
			{
				if (item.Actions[0] == "ChooseType")
					item.Text = "Player " + item.Datas[0] + ": " + PlayerType[Convert.ToInt32(item.Datas[0]) - 1];
				else if (item.Actions[0] == "ChooseName")
					item.Text = PlayerName[Convert.ToInt32(item.Datas[0]) - 1];
				else if (item.Actions[0] == "ChooseColor")
					item.Text = PlayerColor[Convert.ToInt32(item.Datas[0]) - 1];
			}
			return result;
		}

		/// <summary>
		/// Carries out an item chosen on the player-select screen or one of its chooser menus.
		/// </summary>
		internal EPlayerSelectResult SelectPlayerItem(MenuItem selected, Logic logic)
		{
			string action = selected.Actions[0];
			string data = selected.Datas[0];
			if (action == "ChooseType" || action == "ChooseName" || action == "ChooseColor")
			{
				SelectedPlayer = Convert.ToInt32(data);
				DataCollector.Get().SetValue("EditPlayer", SelectedPlayer);
				PlayerSelectMenu.SubMenu = action == "ChooseType" ? PlayerTypeMenu : action == "ChooseName" ? PlayerNameMenu : PlayerColorMenu;
				PlayerSelectMenu.SubMenu.Reset();
			}
			else if (action == "SetParam")
			{
				// "PlayerType:Name" sets the controller of the slot held by EditPlayer.
				logic.SetParam(data);
				PlayerType[SelectedPlayer - 1] = data.Substring(data.IndexOf(':') + 1);
				PlayerSelectMenu.SubMenu = null;
			}
			else if (action == "SetName")
			{
				PlayerName[SelectedPlayer - 1] = data;
				PlayerSelectMenu.SubMenu = null;
			}
			else if (action == "SetColor")
			{
				PlayerColor[SelectedPlayer - 1] = data;
				PlayerSelectMenu.SubMenu = null;
			}
			else if (action == "Break")
			{
				if (PlayerSelectMenu.SubMenu != null)
				{
					PlayerSelectMenu.SubMenu = null;
				}
				else
				{
					PlayerSelectMenu.Reset();
					return EPlayerSelectResult.BACK;
				}
			}
			else if (action == "Done")
			{
				if (StartPlayers(logic))
				{
					PlayerSelectMenu.Reset();
					return EPlayerSelectResult.DONE;
				}
				SoundManager.Get().PlaySound("error2");
			}
			return EPlayerSelectResult.NOTHING;
		}

		/// <summary>
		/// Moves the taken slots to the front, in order, and hands them to the game as players 1 to
		/// n. Fewer than MinPlayerCount taken slots are refused.
		/// </summary>
		private bool StartPlayers(Logic logic)
		{
			int count = 0;
			for (int i = 0; i < MaxPlayerCount; i++)
			{
				if (PlayerType[i] != "None")
				{
					string name = PlayerName[i], color = PlayerColor[i], type = PlayerType[i];
					PlayerName[i] = PlayerName[count]; PlayerColor[i] = PlayerColor[count]; PlayerType[i] = PlayerType[count];
					PlayerName[count] = name; PlayerColor[count] = color; PlayerType[count] = type;
					count++;
				}
			}
			if (count < MinPlayerCount)
				return false;

			for (int i = 0; i < count; i++)
			{
				SetPlayerType(i + 1, PlayerType[i]);
				Renderer.Get().SetPlayerColor(i + 1, PlayerColor[i]);
			}
			logic.Load(new string[] { "Players" }, new string[] { count.ToString() });
			return true;
		}

		public void Draw(GameTime time)
		{
			PlayerSelectMenu.Draw(time);
		}
	}
}
