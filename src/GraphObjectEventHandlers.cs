using System;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
    /// <summary>
    /// Holds the rarely used event handlers of a <see cref="GraphObject"/>.
    /// </summary>
    /// <remarks>
    /// Most GraphObjects never get any of these handlers, so a GraphObject only creates this holder
    /// the first time one of them is set, which keeps each GraphObject small.
    /// </remarks>
    internal class GraphObjectEventHandlers
    {
        public Action<InputEvent, GraphObject> _Click = null;
        public Action<InputEvent, GraphObject> _DoubleClick = null;
        public Action<InputEvent, GraphObject> _ContextClick = null;
        /// <summary>
        /// The enter and leave handlers also get the other GraphObject involved: the one that was
        /// left, or the one that is entered next.
        /// </summary>
        public Action<InputEvent, GraphObject, GraphObject> _MouseEnter = null;
        public Action<InputEvent, GraphObject, GraphObject> _MouseLeave = null;
        public Action<InputEvent, GraphObject> _MouseOver = null;
        public Action<InputEvent, GraphObject> _MouseHover = null;
        public Action<InputEvent, GraphObject> _MouseHold = null;
        public Action<InputEvent, GraphObject, GraphObject> _MouseDragEnter = null;
        public Action<InputEvent, GraphObject, GraphObject> _MouseDragLeave = null;
        public Action<InputEvent, GraphObject> _MouseDrop = null;
        public Action<InputEvent, GraphObject> _ActionDown = null;
        public Action<InputEvent, GraphObject> _ActionMove = null;
        public Action<InputEvent, GraphObject> _ActionUp = null;
        public Action<InputEvent, GraphObject> _ActionCancel = null;
        public Action<GraphObject, bool> _EnabledChanged = null;
        public IShowHidable _ToolTip = null;
        public IShowHidable _ContextMenu = null;

        /// <summary>
        /// Makes a new holder with the same handlers, so that setting a handler on a copied
        /// GraphObject does not change the original.
        /// </summary>
        /// <remarks>
        /// Every field has to be listed here. The delegates and the tooltip and context menu
        /// objects are shared, not copied.
        /// </remarks>
        public GraphObjectEventHandlers Copy()
        {
            return new GraphObjectEventHandlers
            {
                _Click = _Click,
                _DoubleClick = _DoubleClick,
                _ContextClick = _ContextClick,
                _MouseEnter = _MouseEnter,
                _MouseLeave = _MouseLeave,
                _MouseOver = _MouseOver,
                _MouseHover = _MouseHover,
                _MouseHold = _MouseHold,
                _MouseDragEnter = _MouseDragEnter,
                _MouseDragLeave = _MouseDragLeave,
                _MouseDrop = _MouseDrop,
                _ActionDown = _ActionDown,
                _ActionMove = _ActionMove,
                _ActionUp = _ActionUp,
                _ActionCancel = _ActionCancel,
                _EnabledChanged = _EnabledChanged,
                _ToolTip = _ToolTip,
                _ContextMenu = _ContextMenu
            };
        }
    }
}
