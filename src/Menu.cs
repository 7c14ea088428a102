/*
 * Builds the game's menus and frames from an XML file and hands them out by name. MenuManager is a
 * lazily created single instance. LoadContent must run before LoadMenus, because loading relies on
 * the sprite batch, font, texture, content manager and lists set up there. LoadMenus streams the
 * file in document order: Menu elements create menus, and Item, ActionElement and Image elements
 * attach to the most recently created menu or item. Frame elements build frames kept in a separate
 * list. GetMenu and GetFrame then search those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using System.Xml;

namespace Connexus
{
    public interface IMenuElement
    {
        int GetRenderOrder();
    }

    /// <summary>
    /// Owns every loaded menu and frame, plus the drawing resources shared by all of them.
    /// </summary>
    public class MenuManager
    {
        /// <summary>
        /// Created on the first Get call. The constructor is private, so Get is the only way to
        /// obtain an instance.
        /// </summary>
        static MenuManager Self = null;

        /// <summary>
        /// Both lists stay null until LoadContent runs, so GetMenu, GetFrame and LoadMenus need
        /// LoadContent to have been called first.
        /// </summary>
        List<Menu> LoadedMenus;
        List<GUIFrame> LoadedFrames;

        SpriteBatch Sprites = null;
        Texture2D MenuTex = null;
        SpriteFont Font = null;
        ContentManager Content = null;

        int ViewportWidth;
        int ViewportHeight;

        MenuManager()
        {

        }

        /// <summary>
        /// The first call creates the instance, and every later call returns that same object.
        /// </summary>
        public static MenuManager Get()
        {
            if (Self == null)
                Self = new MenuManager();
            return Self;
        }

        //
        // Loading Content
        //
        public void LoadContent(ContentManager content, GraphicsDevice device)
        {
            Content = content;
            // New lists replace any existing ones, so calling LoadContent again drops every menu
            // and frame loaded before it.
            LoadedMenus = new List<Menu>();
            LoadedFrames = new List<GUIFrame>();
            
            // This one sprite batch, font and texture are passed to every menu and frame that
            // LoadMenus initializes later.
            Sprites = new SpriteBatch(device);
            Font = content.Load<SpriteFont>("Menu\\Courier12Font");
            MenuTex = content.Load<Texture2D>("Menu\\WhiteMenu2");
            ViewportWidth = device.Viewport.Width;
            ViewportHeight = device.Viewport.Height;
        }

        /// <summary>
        /// Appends to the existing lists, so several files can be loaded in turn. If two menus
        /// share a name, GetMenu returns whichever was loaded first.
        /// </summary>
        public void LoadMenus(string filename)
        {
            //
            // Load all menus and menu items from XML
            // at the given location
            //
            using XmlTextReader reader = new XmlTextReader(TitleContainer.OpenStream(filename));
            // A null resolver stops the reader from fetching external DTDs or entities referenced
            // by the file.
            reader.XmlResolver = null;

            // XmlTextReader gives a flat stream of nodes, so items, images and action elements
            // attach by their order in the file, not by nesting. End tags are never examined.
            Menu currMenu = null;
            MenuItem currItem = null;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Menu")
                    {
                        // A new Menu element finishes the previous menu by auto-sizing it first.
                        // The last menu in the file is sized after the loop instead.
                        if (currMenu != null)
                        {
                            currMenu.AutoSize();
                        }
                        currMenu = new Menu();

                        // Any position or size attribute that is missing stays 0.
                        Rectangle rect = new Rectangle();

                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "X")
                            {
                                // The text "Center" becomes the EPos.CENTER sentinel stored in the
                                // rectangle. Any other value must be integer text, or
                                // Convert.ToInt32 throws a FormatException and the load stops.
                                if (reader.Value == "Center")
                                {
                                    rect.X = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    rect.X = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    rect.Y = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    rect.Y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Width")
                            {
                                // "Auto" becomes the EPos.AUTO sentinel instead of a pixel size.
                                if (reader.Value == "Auto")
                                {
                                    rect.Width = (int)Menu.EPos.AUTO;
                                }
                                else
                                {
                                    rect.Width = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Height")
                            {
                                if (reader.Value == "Auto")
                                {
                                    rect.Height = (int)Menu.EPos.AUTO;
                                }
                                else
                                {
                                    rect.Height = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "DefaultAction")
                            {
                                // Attributes with names not matched here are skipped without
                                // error.
                                currMenu.DefaultAction = reader.Value;
                            }
                            else if (reader.Name == "Name")
                            {
                                currMenu.Name = reader.Value;
                            }
                            
                        }
                        // Initialize runs only after every attribute has been read, so it always
                        // receives the complete rectangle.
                        currMenu.Initialize(Sprites, MenuTex, Font, rect);
                        LoadedMenus.Add(currMenu);
                    }
                    else if (reader.Name == "Item")
                    {
                        // Defaults used for attributes the Item leaves out: the text "Default",
                        // empty action, data, description and lock, and AUTO position and
                        // selection.
                        string text = "Default", action = "", data = "";
                        string desc = "", type = "";
                        int x = (int)Menu.EPos.AUTO, y = (int)Menu.EPos.AUTO;
                        int selectX = (int)Menu.ESel.AUTO, selectY = (int)Menu.ESel.AUTO;

                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Text")
                            {
                                text = reader.Value;
                            }
                            else if (reader.Name == "Action")
                            {
                                action = reader.Value;
                            }
                            else if (reader.Name == "Data")
                            {
                                data = reader.Value;
                            }
                            else if (reader.Name == "X")
                            {
                                if (reader.Value == "Center")
                                {
                                    x = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    x = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    y = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Select")
                            {
                                if (reader.Value == "None")
                                {
                                    selectX = (int)Menu.ESel.NONE;
                                    selectY = (int)Menu.ESel.NONE;
                                }
                                else
                                {
                                    // "2,3" gives a comma at index 1, so selectX becomes 2 and
                                    // selectY becomes 3. With "4" there is no comma, so only
                                    // selectY becomes 4 and selectX stays AUTO. A leading comma
                                    // such as ",3" fails the pos >= 1 test and is parsed whole.
                                    int pos = reader.Value.IndexOf(',');
                                    if (pos >= 1)
                                    {
                                        selectX = Convert.ToInt32(reader.Value.Substring(0, pos));
                                        selectY = Convert.ToInt32(reader.Value.Substring(pos + 1));
                                    }
                                    else
                                    {
                                        selectY = Convert.ToInt32(reader.Value);
                                    }
                                }
                            }
                            else if (reader.Name == "Description")
                            {
                                desc = reader.Value;
                            }
                            else if (reader.Name == "Lock")
                            {
                                // The Lock attribute's value is passed to MenuItem as its type
                                // argument.
                                type = reader.Value;
                            }
                    
                        }
                        // The item also becomes currItem, so following ActionElement entries
                        // append to it.
                        currItem = new MenuItem(text, action, data, desc, type, x, y, selectX, selectY);
                        currMenu.AddItem(currItem);
                    }
                    else if (reader.Name == "ActionElement" && currMenu != null)
                    {
                        // Each Action attribute is appended to the current item's Actions, and
                        // each Data attribute to its Datas. An element carrying only one of them
                        // grows only that list, so the two lists can end up different lengths.
                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "Action")
                            {
                                currItem.Actions.Add(reader.Value);
                            }

                            if (reader.Name == "Data")
                            {
                                currItem.Datas.Add(reader.Value);
                            }
                        }
                    }
                    else if (reader.Name == "Frame")
                    {
                        // Frames go into their own list and are not attached to currMenu.
                        GUIFrame frame = new GUIFrame();
                        Rectangle rect = new Rectangle();

                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "X")
                            {
                                rect.X = Convert.ToInt32(reader.Value);

                            }
                            else if (reader.Name == "Y")
                            {
                                rect.Y = Convert.ToInt32(reader.Value);

                            }
                            else if (reader.Name == "Width")
                            {
                                rect.Width = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Height")
                            {
                                rect.Height = Convert.ToInt32(reader.Value);
                            }
                            else if (reader.Name == "Name")
                            {
                                frame.Name = reader.Value;
                            }
                            else if (reader.Name == "Text")
                            {
                                frame.DisplayText = reader.Value;
                            }

                            frame.Initialize(Sprites, MenuTex, Font, rect);
                            LoadedFrames.Add(frame);
                            
                        }
                    }
                    else if (reader.Name == "Image")
                    {
                        // Unlike items, images default to position 0,0 rather than AUTO. tex stays
                        // null if the element has no Asset attribute.
                        int x = 0, y = 0;
                        string asset = "";
                        Texture2D tex = null;

                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "X")
                            {
                                if (reader.Value == "Center")
                                {
                                    x = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    x = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Y")
                            {
                                if (reader.Value == "Center")
                                {
                                    y = (int)Menu.EPos.CENTER;
                                }
                                else
                                {
                                    y = Convert.ToInt32(reader.Value);
                                }
                            }
                            else if (reader.Name == "Asset")
                            {
                                asset = reader.Value;
                                // The texture loads as soon as the attribute is read.
                                // ContentManager caches assets by name, so repeated assets share
                                // one texture.
                                tex = Content.Load<Texture2D>(reader.Value);
                            }
                        }
                        ImageItem imgItem = new ImageItem(tex, asset, x, y);
                        currMenu.AddItem(imgItem);
                    }
                }
            }
            // Finishes the final menu, which no later Menu element was there to auto-size.
            if (currMenu != null)
            {
                currMenu.AutoSize();
            }
        }

        /// <summary>
        /// Linear search that returns the first menu whose name matches exactly (case-sensitive),
        /// or null when none does.
        /// </summary>
        public Menu GetMenu(string name)
        {
            foreach (Menu menu in LoadedMenus)
            {
                if (menu.Name == name)
                    return menu;
            }
            return null;
        }

        /// <summary>
        /// Same lookup over frames: the first exact name match, or null.
        /// </summary>
        public GUIFrame GetFrame(string name)
        {
            foreach (GUIFrame frame in LoadedFrames)
            {
                if (frame.Name == name)
                    return frame;
            }
            return null;
        }
    }
}
