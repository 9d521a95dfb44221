// Stand-in for the Chromium engine's context menu and process messages (Xilium.CefGlue): plain
// lists of items and arguments.
using System.Collections.Generic;

namespace Xilium.CefGlue
{
    public enum CefMenuItemType
    {
        None,
        Command,
        Check,
        Radio,
        Separator,
        SubMenu
    }

    public enum CefMenuId
    {
        Back = 100,
        Forward = 101,
        Reload = 102,
        Undo = 110,
        Redo = 111,
        Cut = 112,
        Copy = 113,
        Paste = 114,
        Delete = 115,
        SelectAll = 116,
        Print = 131,
        ViewSource = 132
    }

    public sealed class CefMenuModel
    {
        private readonly List<KeyValuePair<CefMenuItemType, int>> _items = new List<KeyValuePair<CefMenuItemType, int>>();

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// The label is dropped and only the type and command id are kept, so no label can be read
        /// back, unlike the engine's menu model.
        /// </summary>
        public void AddItem(int commandId, string label)
        {
            _items.Add(new KeyValuePair<CefMenuItemType, int>(CefMenuItemType.Command, commandId));
        }

        public void AddSeparator()
        {
            _items.Add(new KeyValuePair<CefMenuItemType, int>(CefMenuItemType.Separator, -1));
        }

        public CefMenuItemType GetItemTypeAt(int index)
        {
            return _items[index].Key;
        }

        public int GetCommandIdAt(int index)
        {
            return _items[index].Value;
        }

        /// <summary>
        /// An index out of range throws here, where the engine's RemoveAt returns false.
        /// </summary>
        public bool RemoveAt(int index)
        {
            _items.RemoveAt(index);
            return true;
        }
    }

    public sealed class CefContextMenuParams
    {
    }

    public abstract class CefContextMenuHandler
    {
        protected virtual void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
        }
    }

    public enum CefProcessId
    {
        Browser,
        Renderer
    }

    public sealed class CefListValue
    {
        private readonly List<string> _values = new List<string>();

        public int Count
        {
            get { return _values.Count; }
        }

        public string GetString(int index)
        {
            return _values[index];
        }

        public bool SetString(int index, string value)
        {
            while (_values.Count <= index)
            {
                _values.Add(null);
            }
            _values[index] = value;
            return true;
        }
    }

    public sealed class CefProcessMessage
    {
        private CefProcessMessage(string name)
        {
            Name = name;
            Arguments = new CefListValue();
        }

        public static CefProcessMessage Create(string name)
        {
            return new CefProcessMessage(name);
        }

        public string Name { get; private set; }

        public CefListValue Arguments { get; private set; }
    }
}
