/*
 * Builds on-screen menus from text and image items drawn over a nine-slice frame texture. GUIFrame
 * draws the frame and a block of newline-separated text. Menu adds a grid cursor driven by pad
 * input, turns each item's Select coordinates into cursor cells, and returns the item chosen. A
 * Menu needs Initialize before AddItem, because AddItem shifts items by the border and line sizes
 * that Initialize measures, and it needs AutoSize only after the items are in. A Menu with SubMenu
 * set passes its input to that menu and draws dimmed beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Connexus
{
	/// <summary>
	/// One menu entry: its text, its position inside the menu, the cursor cell that selects it, and
	/// the actions and data handed to whoever receives it from Menu.Update.
	/// </summary>
	public class MenuItem
	{
		public string Text;
		/// <summary>
		/// Position relative to the menu's top-left corner; EPos values act as markers that AddItem
		/// and AutoSize replace with pixel numbers.
		/// </summary>
		public int X = (int)Menu.EPos.AUTO, Y = (int)Menu.EPos.AUTO;
		/// <summary>
		/// Cursor column and row that select this item; ESel.NONE lets the item match any cursor
		/// value on that axis.
		/// </summary>
		public int SelectX = (int)Menu.ESel.NONE, SelectY = (int)Menu.ESel.NONE;
		/// <summary>
		/// Each constructor puts one action and one matching data string into these lists.
		/// </summary>
		public List<string> Actions;
		public List<string> Datas;
		public string Description;
		/// <summary>
		/// Name of a DataCollector flag; when it is non-empty and the flag is false, the item shows
		/// as locked and Menu.Update refuses it.
		/// </summary>
		public string Lock;
		
		public MenuItem(string text, string action, string data)
		{
			Text = text;
			Actions = new List<string>();
			Actions.Add(action);
			Datas = new List<string>();
			Datas.Add(data);
			Description = "";
			Lock = "";
		}
		
		public MenuItem(string text, string action, string data, int x, int y)
		{
			Text = text;
			X = x;
			Y = y;
			Actions = new List<string>();
			Actions.Add(action);
			Datas = new List<string>();
			Datas.Add(data);
			Description = "";
			Lock = "";
		}
		
		public MenuItem(string text, string action, string data, int x, int y, int selectX, int selectY)
			: this(text, action, data, x, y)
		{
			SelectX = selectX;
			SelectY = selectY;
		}
		
		public MenuItem(string text, string action, string data, string description, string lockName, int x, int y, int selectX, int selectY)
			: this(text, action, data, x, y, selectX, selectY)
		{
			Description = description;
			Lock = lockName;
		}
		
		/// <summary>
		/// Gives the measured text size placed at X and Y, using 0 for either while it is still a
		/// CENTER or AUTO marker, so AutoSize can measure items not yet centred.
		/// </summary>
		public virtual Rectangle GetSize(SpriteFont font)
		{
			int x = 0, y = 0;
			
			Vector2 size = font.MeasureString(Text);
			
			if (X != (int)Menu.EPos.CENTER && X != (int)Menu.EPos.AUTO)
			{
				x = X;
			}
			
			if (Y != (int)Menu.EPos.CENTER && Y != (int)Menu.EPos.AUTO)
			{
				y = Y;
			}
			
			return new Rectangle(x, y, (int)size.X, (int)size.Y);
		}
		
		public virtual void Draw(SpriteBatch Sprites, SpriteFont font, Vector2 destPos, Color color)
		{
			string output = Text;
			// An empty Lock means the item is never shown as locked.
			if (Lock != "" && !DataCollector.Get().GetBool(Lock))
			{
				output += " (Locked)";
			}
			
			Sprites.DrawString(font, output, destPos, color);
		}
	}
	
	/// <summary>
	/// Menu entry that draws a texture instead of text; its name fills Text, and its action and
	/// data are empty.
	/// </summary>
	class ImageItem : MenuItem
	{
		private Texture2D Image;
		
		public ImageItem(Texture2D image, string imageName, int x, int y)
			: base(imageName, "", "", x, y)
		{
			Image = image;
		}
		
		/// <summary>
		/// Uses the texture size, so the image counts toward AutoSize even while images are
		/// switched off and Draw skips it.
		/// </summary>
		public override Rectangle GetSize(SpriteFont font)
		{
			return new Rectangle(X, Y, Image.Width, Image.Height);
		}
		
		/// <summary>
		/// Draws nothing while the DataCollector flag ImagesEnabled is false; the color passed in
		/// tints the image.
		/// </summary>
		public override void Draw(SpriteBatch Sprites, SpriteFont font, Vector2 destPos, Color color)
		{
			if (DataCollector.Get().GetBool("ImagesEnabled"))
			{
				Sprites.Draw(Image, destPos, color);
			}
		}
	}
	
	/// <summary>
	/// Class allows for easy creation of GUI frames.
	/// </summary>
	public class GUIFrame
	{
		public string Name;
		public string DisplayText;
		
		protected SpriteBatch Sprites;
		protected Texture2D MenuTex;
		protected SpriteFont Font;
		
		/// <summary>
		/// Scratch rectangles reused by DrawMenuBackground for every slice.
		/// </summary>
		protected Rectangle SourceRect, DestRect;
		
		protected Rectangle MenuRect;
		
		public Rectangle Rect
		{
			get { return MenuRect; }
			set { MenuRect = value; }
		}
		
		protected Vector2 DestPos;
		protected Vector2 LineOffset;
		protected Vector2 LineSize;
		
		/// <summary>
		/// Only measured, never drawn: its size sets LineSize, so every line gets the height of
		/// this text.
		/// </summary>
		protected string LongestString = "This is longest string allowed";
		/// <summary>
		/// Prefix that marks a DisplayText line to be drawn gray; the prefix itself is not drawn.
		/// </summary>
		protected string DarkString = "<Dark>";
		
		public int LineHeight { get { return (int)LineSize.Y; } }
		public int BorderWidth { get { return (int)LineOffset.X; } }
		public int BorderHeight { get { return (int)LineOffset.Y; } }
		
		private char[ ] Splitters = { '\n' };
		
		/// <summary>
		/// Must run before Draw or any Menu.AddItem, since everything that follows depends on the
		/// texture and font given here.
		/// </summary>
		public virtual void Initialize(SpriteBatch sprites, Texture2D tex, SpriteFont font, Rectangle rect)
		{
			Sprites = sprites;
			MenuTex = tex;
			Font = font;
			MenuRect = rect;
			
			// The frame texture is a 3x3 grid of slices; one slice's width and height serve as the
			// border, so text starts inside the frame.
			LineOffset.X = MenuTex.Width / 3f;
			LineOffset.Y = MenuTex.Height / 3f;
			
			LineSize = font.MeasureString(LongestString);
			
			// Reset runs last so a subclass Reset can rely on the fields set above.
			Reset();
		}
		
		public virtual void Reset()
		{
		}
		
		public virtual void Draw(GameTime gameTime)
		{
			Sprites.Begin( SpriteSortMode.Immediate, BlendState.AlphaBlend );
			
			DrawMenuBackground(MenuRect, Color.White);
			
			string[] Lines = DisplayText.Split(Splitters);
			
			DestPos.X = (int)(MenuRect.X + LineOffset.X);
			for (int i = 0; i < Lines.GetLength(0); i++)
			{
				Color color = Color.White;
				string s = Lines[ i ];
				if (s.StartsWith(DarkString))
				{
					s = s.Substring(DarkString.Length);
					color = Color.Gray;
				}
				// Lines are stacked at a fixed line height; with a border of 16 and LineSize.Y of
				// 20, line index 2 sits 56 pixels below the frame top.
				DestPos.Y = (int)(MenuRect.Y + LineOffset.Y) + LineSize.Y * i;
				
				Sprites.DrawString(Font, s, DestPos, color);
			}
			
			Sprites.End();
		}
		
		/// <summary>
		/// Nine-slice draw: corners keep their texture size, the top and bottom edges stretch
		/// across, the side edges stretch down, and the centre stretches both ways. A 48x48 texture
		/// gives 16-pixel slices, so on a 200x100 rectangle the top edge is drawn 168 wide and the
		/// centre 168x68.
		/// </summary>
		protected void DrawMenuBackground(Rectangle rect, Color color)
		{
			// The four corners come first, each drawn unscaled at one corner of rect.
			SourceRect.Width = MenuTex.Width / 3;
			SourceRect.Height = MenuTex.Height / 3;
			SourceRect.X = 0;
			SourceRect.Y = 0;
			DestPos.X = rect.X;
			DestPos.Y = rect.Y;
			Sprites.Draw(MenuTex, DestPos, SourceRect, color);
			
			SourceRect.X = MenuTex.Width * 2 / 3;
			SourceRect.Y = 0;
			DestPos.X = rect.Right - SourceRect.Width;
			DestPos.Y = rect.Y;
			Sprites.Draw(MenuTex, DestPos, SourceRect, color);
			
			SourceRect.X = 0;
			SourceRect.Y = MenuTex.Height * 2 / 3;
			DestPos.X = rect.X;
			DestPos.Y = rect.Bottom - SourceRect.Height;
			Sprites.Draw(MenuTex, DestPos, SourceRect, color);
			
			SourceRect.X = MenuTex.Width * 2 / 3;
			SourceRect.Y = MenuTex.Height * 2 / 3;
			DestPos.X = rect.Right - SourceRect.Width;
			DestPos.Y = rect.Bottom - SourceRect.Height;
			Sprites.Draw(MenuTex, DestPos, SourceRect, color);
			
			// Then the four edges, each stretched to fill the space between two corners.
			SourceRect.X = MenuTex.Width / 3;
			SourceRect.Y = 0;
			DestRect.X = rect.X + SourceRect.Width;
			DestRect.Y = rect.Y;
			DestRect.Width = rect.Width - 2*SourceRect.Width;
			DestRect.Height = SourceRect.Height;
			Sprites.Draw(MenuTex, DestRect, SourceRect, color);
			
			SourceRect.X = 0;
			SourceRect.Y = MenuTex.Height / 3;
			DestRect.X = rect.X;
			DestRect.Y = rect.Y + SourceRect.Height;
			DestRect.Width = SourceRect.Width;
			DestRect.Height = rect.Height - 2*SourceRect.Height;
			Sprites.Draw(MenuTex, DestRect, SourceRect, color);
			
			SourceRect.X = MenuTex.Width * 2 / 3;
			SourceRect.Y = MenuTex.Height / 3;
			DestRect.X = rect.Right - SourceRect.Width;
			DestRect.Y = rect.Y + SourceRect.Height;
			DestRect.Width = SourceRect.Width;
			DestRect.Height = rect.Height - 2*SourceRect.Height;
			Sprites.Draw(MenuTex, DestRect, SourceRect, color);
			
			SourceRect.X = MenuTex.Width / 3;
			SourceRect.Y = MenuTex.Height * 2 / 3;
			DestRect.X = rect.X + SourceRect.Width;
			DestRect.Y = rect.Bottom - SourceRect.Height;
			DestRect.Width = rect.Width - 2*SourceRect.Width;
			DestRect.Height = SourceRect.Height;
			Sprites.Draw(MenuTex, DestRect, SourceRect, color);
			
			// Last, the middle slice fills everything inside the border.
			SourceRect.X = MenuTex.Width / 3;
			SourceRect.Y = MenuTex.Height / 3;
			DestRect.X = rect.X + SourceRect.Width;
			DestRect.Y = rect.Y + SourceRect.Height;
			DestRect.Width = rect.Width - 2*SourceRect.Width;
			DestRect.Height = rect.Height - 2*SourceRect.Height;
			Sprites.Draw(MenuTex, DestRect, SourceRect, color);
		}
	}
	
	public class Menu : GUIFrame
	{
		/// <summary>
		/// Pad state passed to Utilities' input checks and kept across frames; Reset sets its
		/// CursorSpeed back to 0.1.
		/// </summary>
		private Utilities.PadState PrevState;
		
		private int CursorPosX = 0;
		private int CursorPosY = 0;
		private int CursorMaxX = 0;
		/// <summary>
		/// Starts at -1 so the first item added with an AUTO row gets row 0.
		/// </summary>
		private int CursorMaxY = -1;
		
		/// <summary>
		/// Only this many items are drawn; Update still searches every item.
		/// </summary>
		private int MaxNumItems = 15;
		
		public List<MenuItem> Items;
		/// <summary>
		/// Returned by Update when the back button is pressed; its action is Break unless
		/// DefaultAction replaces it.
		/// </summary>
		private MenuItem DefaultItem;
		
		public Menu PreviousMenu;
		public Menu SubMenu;
		
		/// <summary>
		/// Negative so they cannot clash with real pixel positions.
		/// </summary>
		public enum EPos
		{
			AUTO = -1,
			CENTER = -2
		}
		
		/// <summary>
		/// AUTO is replaced by AddItem, so only NONE and real cell numbers remain on added items.
		/// </summary>
		public enum ESel
		{
			NONE = -1,
			AUTO = -2
		}
		
		private Rectangle DescriptionRect;
		
		public string DefaultAction
		{
			set
			{
				DefaultItem = new MenuItem("", value, "");
			}
		}
		
		public Menu()
		{
			Items = new List<MenuItem>();
			DefaultItem = new MenuItem("", "Break", "");
		}
		
		public override void Initialize(SpriteBatch sprites, Texture2D tex, SpriteFont font, Rectangle rect)
		{
			base.Initialize(sprites, tex, font, rect);
			
			// Starts 250 pixels from the view's left edge, just below the menu; AutoSize places it
			// again under the resized menu.
			DescriptionRect = new Rectangle( 250, rect.Bottom, 300, 200 );
		}
		
		/// <summary>
		/// Automatically resizes this menu.
		///
		/// This only sets non-default width/height/x/y.
		/// </summary>
		public void AutoSize()
		{
			// Bounds start at 0, so the measured area always includes the menu's origin.
			int MinX, MaxX = MinX = 0;
			int MinY, MaxY = MinY = 0;
			
			for(int i = 0; i < Items.Count; i++)
			{
				Rectangle itemSize = Items[i].GetSize(Font);
				
				if (itemSize.Left < MinX)
				{
					MinX = itemSize.Left;
				}
				
				if (itemSize.Right > MaxX)
				{
					MaxX = itemSize.Right;
				}
				
				if (itemSize.Top < MinY)
				{
					MinY = itemSize.Top;
				}
				
				if (itemSize.Bottom > MaxY)
				{
					MaxY = itemSize.Bottom;
				}
			}
			
			// Only a Width or Height still at AUTO is computed, adding the border on both sides. A
			// lone item at X 16 (border already added by AddItem) with text 100 wide gives MaxX
			// 116 and Width 116 + 32 = 148.
			if (MenuRect.Width == (int)EPos.AUTO)
			{
				MenuRect.Width = MaxX - MinX + (int)LineOffset.X*2;
			}
			
			if (MenuRect.Height == (int)EPos.AUTO)
			{
				MenuRect.Height = MaxY - MinY + (int)LineOffset.Y*2;
			}
			
			if (MenuRect.X == (int)EPos.CENTER)
			{
				// Centres within the fixed view size; a Width still at -1 would be measured as
				// that number.
				MenuRect.X = (Renderer.ViewWidth - MenuRect.Width)/2;
			}
			
			if (MenuRect.Y == (int)EPos.CENTER)
			{
				MenuRect.Y = (Renderer.ViewHeight - MenuRect.Height)/2;
			}
			
			// Items are centred within the menu only after its size is known; Draw adds MenuRect's
			// position to each item's.
			for(int i = 0; i < Items.Count; i++)
			{
				MenuItem item = Items[ i ];
				
				if (item.X == (int)EPos.CENTER)
				{
					Rectangle itemSize = item.GetSize(Font);
					item.X = (MenuRect.Width - itemSize.Width)/2;
				}
				
				if (item.Y == (int)EPos.CENTER)
				{
					Rectangle itemSize = item.GetSize(Font);
					item.Y = (MenuRect.Height - itemSize.Height)/2;
				}
			}
			
			// Placed again because MenuRect.Bottom may have changed above.
			DescriptionRect = new Rectangle( 250, MenuRect.Bottom, 300, 100 );
		}
		
		/// <summary>
		/// Puts the cursor back on cell 0,0 and clears held input so a press from before does not
		/// carry into this menu.
		/// </summary>
		public override void Reset()
		{
			PrevState.Reset();
			PrevState.CursorSpeed = 0.1f;
			CursorPosX = 0;
			CursorPosY = 0;
		}
		
		/// <summary>
		/// Turns the item's markers into numbers as it is added, so Initialize must already have
		/// run, and the order of calls decides the AUTO rows.
		/// </summary>
		public void AddItem(MenuItem item)
		{
			// Explicit positions are given inside the border, so the border is added; CENTER is
			// left for AutoSize.
			if (item.X != (int)EPos.CENTER)
			{
				if (item.X == (int)EPos.AUTO)
					item.X = 0;
				
				item.X += (int)LineOffset.X;
			}
			
			if (item.Y != (int)EPos.CENTER)
			{
				// An AUTO Y stacks the item below those already added: with a border of 16 and a
				// line height of 20, the third item (Items.Count 2) lands at 56.
				if (item.Y == (int)EPos.AUTO)
				{
					item.Y = (int)(LineOffset.Y + LineSize.Y*Items.Count);
				}
				else
				{
					item.Y += (int)LineOffset.Y;
				}
			}
			
			// An AUTO column means the item matches every column.
			if (item.SelectX == (int)ESel.AUTO)
			{
				item.SelectX = (int)ESel.NONE;
			}
			
			// An AUTO row takes the row after the highest one so far.
			if (item.SelectY == (int)ESel.AUTO)
			{
				CursorMaxY++;
				item.SelectY = CursorMaxY;
			}
			
			// Explicit select values widen the cursor's range so it can reach them.
			if (item.SelectX > CursorMaxX)
			{
				CursorMaxX = item.SelectX;
			}
			
			if (item.SelectY > CursorMaxY)
			{
				CursorMaxY = item.SelectY;
			}
			
			Items.Add(item);
		}
		
		/// <summary>
		/// Handles one frame of input and returns the item chosen, DefaultItem on backing out, or
		/// null when nothing was chosen.
		/// </summary>
		public MenuItem Update(GameTime gameTime)
		{
			// While a sub-menu is open, it takes all input and its result is returned as this
			// menu's.
			if (SubMenu == null)
			{
				bool left, right, up, down;
				left = right = up = down = false;
				
				// Down wins over up and right over left when both are held in one frame; each move
				// stops at 0 and at the cursor maximum.
				Utilities.CheckDirections(0, out left, out right, out up, out down, ref PrevState);
				
				if (down)
				{
					if (CursorPosY < CursorMaxY)
					{
						SoundManager.Get().PlaySound("blip1");
						CursorPosY++;
					}
				}
				else if (up)
				{
					if (CursorPosY > 0)
					{
						SoundManager.Get().PlaySound("blip1");
						CursorPosY--;
					}
				}
				
				if (right)
				{
					if (CursorPosX < CursorMaxX)
					{
						SoundManager.Get().PlaySound("blip1");
						CursorPosX++;
					}
				}
				else if (left)
				{
					if (CursorPosX > 0)
					{
						SoundManager.Get().PlaySound("blip1");
						CursorPosX--;
					}
				}
				
				bool A, B, X, Y; A = B = X = Y = false;
				bool A2, B2, X2, Y2; A2 = B2 = X2 = Y2 = false;
				
				Utilities.CheckButtons(0, out A, out B, out X, out Y, ref PrevState);
				Utilities.CheckExtraButtons(0, out A2, out B2, out X2, out Y2, ref PrevState);
				
				if (A || A2)
				{
					foreach(MenuItem item in Items)
					{
						// An item is chosen when its column and row each match the cursor or are
						// NONE, but an item with NONE on both axes never matches. The first
						// matching item in list order wins.
						if (item.SelectX == CursorPosX || item.SelectX == (int)ESel.NONE)
						{
							if (item.SelectY == CursorPosY || item.SelectY == (int)ESel.NONE)
							{
								if (item.SelectX != (int)ESel.NONE || item.SelectY != (int)ESel.NONE)
								{
									// A locked match plays the error sound, and the loop moves on
									// to later items.
									if ((item.Lock != "" && !DataCollector.Get().GetBool(item.Lock)))
									{
										SoundManager.Get().PlaySound("error2");
									}
									else
									{
										SoundManager.Get().PlaySound("doubleblip");
										// Input state is cleared so the press that chose the item
										// is not read again by the next menu.
										PrevState.Reset();
										PrevState.CursorSpeed = 0.1f;
										return item;
									}
								}
							}
						}
					}
				}
				else if (B || B2)
				{
					// Backing out also clears input, then hands back DefaultItem for the caller to
					// act on.
					SoundManager.Get().PlaySound("error2");
					PrevState.Reset();
					PrevState.CursorSpeed = 0.1f;
					return DefaultItem;
				}
				
				return null;
			}
			else
			{
				return SubMenu.Update(gameTime);
			}
		}
		
		/// <summary>
		/// Draws this menu, dimmed when a sub-menu is open, then draws the sub-menu over it in its
		/// own batch.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			double time = gameTime.TotalGameTime.TotalSeconds;
			
			Sprites.Begin( SpriteSortMode.Immediate, BlendState.AlphaBlend );
			
			Color color = Color.White;
			Color unSelected = Color.Gray;
			Color selected = Color.White;
			
			if (SubMenu != null)
			{
				color = Color.Gray;
				unSelected = new Color(50, 50, 50);
				selected = unSelected;
			}
			
			DrawMenuBackground(MenuRect, color);
			
			Color stringColor = Color.Red;
			int maxToIterate = Math.Min(MaxNumItems, Items.Count);
			
			for (int i = 0; i < maxToIterate; i++)
			{
				MenuItem item = Items[ i ];
				string Text = item.Text;
				// Highlighting uses Update's matching rule, except that items with NONE on both
				// axes also show as selected.
				if (item.SelectX == CursorPosX || item.SelectX == (int)ESel.NONE)
				{
					if (item.SelectY == CursorPosY || item.SelectY == (int)ESel.NONE)
					{
						stringColor = selected;
						// The description box appears when the item's column or row equals the
						// cursor's, so items with NONE on both axes never show one.
						if ((item.SelectX == CursorPosX || item.SelectY == CursorPosY) && (item.Description != ""))
						{
							DrawMenuBackground(DescriptionRect, color);
							
							Vector2 DescPos = LineOffset;
							DescPos.X += DescriptionRect.Left;
							DescPos.Y += DescriptionRect.Top;
							DescPos.X = (int)DescPos.X;
							DescPos.Y = (int)DescPos.Y;
							
							Sprites.DrawString(Font, item.Description, DescPos, selected);
						}
					}
					else
					{
						stringColor = unSelected;
					}
				}
				else
				{
					stringColor = unSelected;
				}
				
				// Item positions are relative to the menu, so moving MenuRect moves every item.
				DestPos.X = MenuRect.X + item.X;
				DestPos.Y = MenuRect.Y + item.Y;
				
				item.Draw(Sprites, Font, DestPos, stringColor);
			}
			
			Sprites.End();
			
			if (SubMenu != null)
			{
				SubMenu.Draw(gameTime);
			}
		}
	}
}
