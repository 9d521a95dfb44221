/*
 * Strips the browser's right-click menu down to the editing commands before it is shown, then
 * trims separators left hanging at either end.
 */
using Xilium.CefGlue;

namespace Priderix.Controls
{
    internal sealed class PriderixContextMenuHandler : CefContextMenuHandler
    {
        protected override void OnBeforeContextMenu(CefBrowser browser, CefFrame frame, CefContextMenuParams state, CefMenuModel model)
        {
           
            // Walks from the end so that RemoveAt only shifts items already visited; non-command
            // entries such as separators and submenus are left alone in this pass.
            for (int i = model.Count - 1; i >= 0; --i)
            {
                if (model.GetItemTypeAt(i) == CefMenuItemType.Command)
                {
                    switch ((CefMenuId)model.GetCommandIdAt(i))
                    {
                        case CefMenuId.Undo:
                        case CefMenuId.Redo:
                        case CefMenuId.Cut:
                        case CefMenuId.Copy:
                        case CefMenuId.Paste:
                        case CefMenuId.Delete:
                        case CefMenuId.SelectAll:
                            // The continue applies to the for loop and skips the RemoveAt below,
                            // so these edit commands are the only commands kept.
                            continue;
                    }

                    model.RemoveAt(i);
                }
            }

            // Removes trailing separators and stops at the first other item, e.g. [Copy, sep, sep]
            // becomes [Copy].
            for (int i = model.Count - 1; i >= 0; --i)
            {
                if (model.GetItemTypeAt(i) == CefMenuItemType.Separator)
                    model.RemoveAt(i);
                else
                    break;
            }

            // Same trim at the front; the Count check also ends the loop when nothing but
            // separators was left.
            while (model.Count > 0 && model.GetItemTypeAt(0) == CefMenuItemType.Separator)
            {
                model.RemoveAt(0);
            }
        }
    }
}
