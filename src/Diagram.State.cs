using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
	/// <summary>
	/// This part holds the state of a Diagram: the fields behind its properties, its internal
	/// bookkeeping, the statics shared by all diagrams, and the diagram events with the methods that raise them.
	/// </summary>
	public partial class Diagram
	{
		#region statics

		/// <summary>
		/// Gets or sets whether the library checks for and reports (through <see cref="Trace"/>) more
		/// mistakes of usage, at some cost in speed. The default is false.
		/// </summary>
		public static bool Debug { get; set; } = false;

		/// <summary>
		/// The license key set through <see cref="LicenseKey"/>, with its whitespace removed.
		/// </summary>
		private static string? _LicenseKey = null;

		/// <summary>
		/// The name of the assembly that last set <see cref="LicenseKey"/>.
		/// </summary>
		private static string? _CAN = null;

		/// <summary>
		/// The keys given through <see cref="LicenseKeyForDLL"/>, by the assembly that gave them.
		/// </summary>
		private static readonly Dictionary<Assembly, string> _LicenseKeysForDLLs = new Dictionary<Assembly, string>();

		/// <summary>
		/// The result of the licence look-up, made by the first diagram constructed and shared by all later ones.
		/// </summary>
		internal static DiagramLicense? _CurrentResult = null;

		/// <summary>
		/// The diagram most recently constructed (see RememberDiagram and GetLastDiagram).
		/// </summary>
		private static Diagram? _Last = null;

		/// <summary>
		/// Every diagram that has been constructed and not yet cleaned up, by its <see cref="_Uid"/>.
		/// The diagrams are held weakly, so a diagram that is never shown and never cleaned up can still be collected.
		/// </summary>
		internal static readonly Dictionary<int, WeakReference<Diagram>> _AllDiagrams = new Dictionary<int, WeakReference<Diagram>>();

		/// <summary>
		/// The last value given to a <see cref="_Uid"/>.
		/// </summary>
		private static int _LastUid = 0;

		/// <summary>
		/// The copies of the parts last copied to the clipboard, or null when the clipboard is empty.
		/// The clipboard is shared by all diagrams.
		/// </summary>
		internal static List<Part>? _ClipboardParts = null;

		/// <summary>
		/// The <see cref="IModel.DataFormat"/> of the model the clipboard's parts were copied from;
		/// they can only be pasted into a model with the same format.
		/// </summary>
		internal static string _ClipboardFormat = "";

		/// <summary>
		/// Loads and caches the images of <see cref="Picture"/>s for all diagrams.
		/// </summary>
		internal static ImageManager? _ImageManager = new ImageManager();

		/// <summary>
		/// Measures text for the <see cref="TextBlock"/>s of all diagrams.
		/// </summary>
		internal static ITextInfo? _TextInfo = null;

		#endregion

		#region fields backing properties

		// view
		internal double _Opacity;
		internal double _Scale;
		internal double _DefaultScale;
		internal double _InitialScale;
		internal double _MinScale;
		internal double _MaxScale;
		internal Point _Position;
		internal Point _InitialPosition;
		internal Point _ZoomPoint;
		internal Rect _FixedBounds;
		internal Rect _ViewportBounds;
		internal Rect _DocumentBounds;
		internal Size _ViewSize;

		// scrolling and alignment
		internal Margin _ScrollMargin;
		internal Margin _Padding;
		internal ScrollMode _ScrollMode;
		internal bool _ScrollsPageOnFocus;
		internal Func<Diagram, Point, Point>? _PositionComputation;
		internal Func<Diagram, double, double>? _ScaleComputation;
		internal AutoScale _AutoScale;
		internal AutoScale _InitialAutoScale;
		internal Spot _ContentAlignment;
		internal Spot _InitialContentAlignment;
		internal Spot _InitialDocumentSpot;
		internal Spot _InitialViewportSpot;

		// model and suppression switches
		internal IModel? _Model;
		internal AnimationManager _AnimationManager = null!;
		internal bool _DelaysLayout;
		internal bool _SkipsUndoManager;
		internal bool _SkipsModelSourceBindings;
		internal bool _SkipsBoundsUpdates;
		internal Link? _DraggedLink;
		internal Panel? _Grid;

		// permissions
		internal bool _IsReadOnly;
		internal bool _IsEnabled;
		internal bool _IsUpdatingModel;
		internal bool _AllowClipboard;
		internal bool _AllowCopy;
		internal bool _AllowDelete;
		internal bool _AllowDragOut;
		internal bool _AllowDrop;
		internal bool _AllowTextEdit;
		internal bool _AllowGroup;
		internal bool _AllowUngroup;
		internal bool _AllowInsert;
		internal bool _AllowLink;
		internal bool _AllowRelink;
		internal bool _AllowMove;
		internal bool _AllowReshape;
		internal bool _AllowResize;
		internal bool _AllowRotate;
		internal bool _AllowSelect;
		internal bool _AllowUndo;
		internal bool _AllowZoom;
		internal bool _AllowHorizontalScroll;
		internal bool _AllowVerticalScroll;

		// scroll bars
		internal bool _HasHorizontalScrollbar;
		internal bool _HasVerticalScrollbar;

		// input handlers
		internal Action<InputEvent>? _Click;
		internal Action<InputEvent>? _DoubleClick;
		internal Action<InputEvent>? _ContextClick;
		internal Action<InputEvent>? _MouseOver;
		internal Action<InputEvent>? _MouseHover;
		internal Action<InputEvent>? _MouseHold;
		internal Action<InputEvent>? _MouseDragOver;
		internal Action<InputEvent>? _MouseDrop;
		internal Action<InputEvent>? _MouseEnter;
		internal Action<InputEvent>? _MouseLeave;
		internal IShowHidable? _ToolTip;
		internal IShowHidable? _ContextMenu;

		// tools
		internal CommandHandler? _CommandHandler;
		internal ToolManager? _ToolManager;
		internal Tool? _DefaultTool;
		internal Tool? _CurrentTool;
		internal string _DefaultCursor = "auto";

		// templates
		internal Adornment? _NodeSelectionAdornmentTemplate;
		internal Adornment? _GroupSelectionAdornmentTemplate;
		internal Adornment? _LinkSelectionAdornmentTemplate;
		internal IDictionary<string, Part>? _NodeTemplateMap;
		internal IDictionary<string, Group>? _GroupTemplateMap;
		internal IDictionary<string, Link>? _LinkTemplateMap;

		// other
		internal bool _HandlesDragDropForTopLevelParts;
		internal double _MaxSelectionCount;
		internal double _ScrollHorizontalLineChange;
		internal double _ScrollVerticalLineChange;
		internal CycleMode _ValidCycle;
		internal CollapsePolicy _TreeCollapsePolicy;
		internal bool _IsTreePathToChildren;
		internal bool _IsCollapsingExpanding;
		internal bool _IsVirtualized;
		internal Layout? _Layout;
		internal PartManager? _PartManager;

		#endregion

		#region internal state

		/// <summary>
		/// This diagram's key in <see cref="_AllDiagrams"/>, given by <see cref="BeginConstructor"/>.
		/// </summary>
		internal int _Uid;

		// canvas and scrolling
		internal List<Layer> _Layers = null!;
		/// <summary>
		/// The host's canvas, or null while this diagram is not shown; only its presence is tested.
		/// </summary>
		internal object? _Canvas;
		/// <summary>
		/// The width of the canvas, in device-independent pixels, less any vertical scroll bar.
		/// </summary>
		internal double _CanvasWidth;
		/// <summary>
		/// The height of the canvas, in device-independent pixels, less any horizontal scroll bar.
		/// </summary>
		internal double _CanvasHeight;
		internal bool _HasHScroll;
		internal bool _HasVScroll;
		internal double _ScrollBarBreadth;
		internal bool _ScrollBarBreadthSet;
		internal bool _ScrollBarMoving;
		internal double _ScrollTop;
		internal double _ScrollLeft;
		internal string _RtlScrollType = "default";

		// options
		internal Dictionary<string, object> _InputOptions = null!;
		internal Dictionary<string, object> _RenderingHints = null!;
		internal Dictionary<string, IDrawingSurface> _Renderers = null!;

		// invalidation and update flags
		internal bool _InvalidCanvasSize;
		internal bool _InvalidDraw;
		internal HashSet<Part> _InvalidParts = null!;
		internal bool _InvalidScrollBars;
		internal bool _IsAligning;
		internal bool _IsUpdating;
		internal bool _FirstUpdate;
		internal bool _IsInitialLayoutCompleted;
		internal bool _DoNonRealtimeLayouts;
		internal bool _MouseOverQueued;

		// selection and positions
		internal HashSet<Part> _Selection = null!;
		internal HashSet<Part> _Highlighteds = null!;
		internal Point _SavedPosition;
		internal Point _FocusViewportPoint;
		internal Point _AutoScrollPoint;
		internal Point _LastTouchpt;
		internal Transform _Transform = null!;
		internal Margin _AutoScrollRegion;
		/// <summary>
		/// The time between steps of autoscrolling, in milliseconds.
		/// </summary>
		internal int _AutoScrollInterval;

		// events and modification
		internal EventHandler<ChangedEvent>? _ModelChangedEvent;
		internal EventHandler<ChangedEvent>? _ChangedEvent;
		internal bool _SuspendedRouting;
		internal DraggingOptions _DefaultDragOptions = null!;
		/// <summary>
		/// Reused for each <see cref="ViewportBoundsChanged"/> event: the old scale, the old position,
		/// the old viewport bounds, the old viewport size in pixels, the canvas size, and whether only scrolling happened.
		/// </summary>
		internal (double, Point, Rect, Size, Size, bool) _ViewportBoundsChangedInfo;
		internal int _HistoryIndex;
		internal bool _IsModified;
		internal bool _WasModified;
		internal bool _GridWasVisible;

		// pointer and focus
		internal string _CurrentCursor = "auto";
		internal GraphObject? _CurrentEnterLeaveElement;
		internal GraphObject? _FocusElement;
		internal bool _IsMouseCaptured;

		// drawing and timing
		internal object? _DrawCollectionCanvas;
		internal IDrawingContext? _DrawCollectionCtx;
		/// <summary>
		/// False only while drawing for an export (see DrawData).
		/// </summary>
		internal bool _DrawTainted;
		internal int _TouchDoubleClickDelay;
		internal double _LastTouchStamp;
		/// <summary>
		/// The moving average of the time taken by the last frames, in milliseconds (see AvgSpf).
		/// </summary>
		internal double _MovingAvg;
		internal double[] _MovingAvgArray = null!;
		internal int _MovingAvgFrame;
		internal double _OrigScale;
		internal double _StartDist;
		/// <summary>
		/// The pixel ratio used in place of the computed one while it is set (see EnableTempPixelRatio).
		/// </summary>
		internal double? _TempPixelRatio;

		/// <summary>
		/// Whether the warning about an image exceeding the default maximum size of MakeImage has
		/// been given; it is given at most once per diagram.
		/// </summary>
		private bool _WarnedAboutMakeImageSize = false;

		// other
		internal PositionArray? _Positions;
		internal bool _UseGroupExternalLinkCache;

		#endregion

		#region construction

		/// <summary>
		/// Begins the construction of a diagram: gives it its <see cref="_Uid"/> and records it in <see cref="_AllDiagrams"/>.
		/// </summary>
		/// <remarks>
		/// The constructor calls this first and <see cref="CompleteConstructor"/> last.
		/// <c>Cleanup</c> removes the diagram from <see cref="_AllDiagrams"/> again.
		/// </remarks>
		private void BeginConstructor()
		{
			_Uid = Interlocked.Increment(ref _LastUid);
			lock (_AllDiagrams)
			{
				_AllDiagrams[_Uid] = new WeakReference<Diagram>(this);
			}
		}

		/// <summary>
		/// Completes the construction of a diagram, once its state, model, layers and layout are set up:
		/// adds its listeners.
		/// </summary>
		/// <remarks>
		/// The constructors of subclasses, such as <see cref="Palette"/> and <see cref="Overview"/>,
		/// run after this, so they see a fully constructed Diagram.
		/// </remarks>
		private void CompleteConstructor()
		{
			AddListeners();
		}

		#endregion

		#region event handlers

		private EventHandler<DiagramEvent>? _InitialAnimationStarting;
		private EventHandler<DiagramEvent>? _AnimationStarting;
		private EventHandler<DiagramEvent>? _AnimationFinished;
		private EventHandler<DiagramEvent>? _BackgroundSingleClicked;
		private EventHandler<DiagramEvent>? _BackgroundDoubleClicked;
		private EventHandler<DiagramEvent>? _BackgroundContextClicked;
		private EventHandler<DiagramEvent>? _ChangingSelection;
		private EventHandler<DiagramEvent>? _ChangedSelection;
		private EventHandler<DiagramEvent>? _ClipboardChanged;
		private EventHandler<DiagramEvent>? _ClipboardPasted;
		private EventHandler<DiagramEvent>? _DocumentBoundsChanged;
		private EventHandler<DiagramEvent>? _ExternalElementsDropped;
		private EventHandler<DiagramEvent>? _GainedFocus;
		private EventHandler<DiagramEvent>? _InitialLayoutCompleted;
		private EventHandler<DiagramEvent>? _InvalidateDraw;
		private EventHandler<DiagramEvent>? _LayoutCompleted;
		private EventHandler<DiagramEvent>? _LinkDrawn;
		private EventHandler<DiagramEvent>? _LinkRelinked;
		private EventHandler<DiagramEvent>? _LinkReshaped;
		private EventHandler<DiagramEvent>? _LostFocus;
		private EventHandler<DiagramEvent>? _Modified;
		private EventHandler<DiagramEvent>? _ElementSingleClicked;
		private EventHandler<DiagramEvent>? _ElementDoubleClicked;
		private EventHandler<DiagramEvent>? _ElementContextClicked;
		private EventHandler<DiagramEvent>? _PartCreated;
		private EventHandler<DiagramEvent>? _PartResized;
		private EventHandler<DiagramEvent>? _PartRotated;
		private EventHandler<DiagramEvent>? _SelectionMoved;
		private EventHandler<DiagramEvent>? _SelectionCopied;
		private EventHandler<DiagramEvent>? _SelectionDeleting;
		private EventHandler<DiagramEvent>? _SelectionDeleted;
		private EventHandler<DiagramEvent>? _SelectionGrouped;
		private EventHandler<DiagramEvent>? _SelectionUngrouped;
		private EventHandler<DiagramEvent>? _SubGraphCollapsed;
		private EventHandler<DiagramEvent>? _SubGraphExpanded;
		private EventHandler<DiagramEvent>? _TextEdited;
		private EventHandler<DiagramEvent>? _TreeCollapsed;
		private EventHandler<DiagramEvent>? _TreeExpanded;
		private EventHandler<DiagramEvent>? _ViewportBoundsChanged;

		#endregion

		#region events

		/// <summary>
		/// This event is raised whenever the user context-clicks on a Part.
		/// </summary>
		/// <seealso cref="Diagram.BackgroundContextClicked"/>
		/// <seealso cref="Diagram.ElementSingleClicked"/>
		public event EventHandler<DiagramEvent> ElementContextClicked
		{
			add { _ElementContextClicked += value; }
			remove { _ElementContextClicked -= value; }
		}

		/// <summary>
		/// This event is raised when the <see cref="ClickCreatingTool"/> has inserted a new Part.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the new Part.
		/// </remarks>
		public event EventHandler<DiagramEvent> PartCreated
		{
			add { _PartCreated += value; }
			remove { _PartCreated -= value; }
		}

		/// <summary>
		/// This event is raised when the user has resized a Part.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the resized element and the
		/// <see cref="DiagramEvent.Parameter"/> is its original size.
		/// </remarks>
		public event EventHandler<DiagramEvent> PartResized
		{
			add { _PartResized += value; }
			remove { _PartResized -= value; }
		}

		/// <summary>
		/// This event is raised when the user has rotated a Part.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the rotated element and the
		/// <see cref="DiagramEvent.Parameter"/> is its original angle.
		/// </remarks>
		public event EventHandler<DiagramEvent> PartRotated
		{
			add { _PartRotated += value; }
			remove { _PartRotated -= value; }
		}

		/// <summary>
		/// This event is raised when the user has moved the selection by dragging it.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of moved parts.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionMoved
		{
			add { _SelectionMoved += value; }
			remove { _SelectionMoved -= value; }
		}

		/// <summary>
		/// This event is raised when the user has copied the selection by dragging it.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of newly copied parts.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionCopied
		{
			add { _SelectionCopied += value; }
			remove { _SelectionCopied -= value; }
		}

		/// <summary>
		/// This event is raised when the user is about to delete the selection.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of parts about to be deleted.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionDeleting
		{
			add { _SelectionDeleting += value; }
			remove { _SelectionDeleting -= value; }
		}

		/// <summary>
		/// This event is raised when the user has deleted the selection.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of deleted parts.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionDeleted
		{
			add { _SelectionDeleted += value; }
			remove { _SelectionDeleted -= value; }
		}

		/// <summary>
		/// This event is raised when the user has made a new Group out of the selection.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the new Group.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionGrouped
		{
			add { _SelectionGrouped += value; }
			remove { _SelectionGrouped -= value; }
		}

		/// <summary>
		/// This event is raised when the user has removed selected Groups but kept their members.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of removed groups and the
		/// <see cref="DiagramEvent.Parameter"/> is the collection of their former members.
		/// </remarks>
		public event EventHandler<DiagramEvent> SelectionUngrouped
		{
			add { _SelectionUngrouped += value; }
			remove { _SelectionUngrouped -= value; }
		}

		/// <summary>
		/// This event is raised when the user has collapsed selected Groups.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of collapsed groups.
		/// </remarks>
		public event EventHandler<DiagramEvent> SubGraphCollapsed
		{
			add { _SubGraphCollapsed += value; }
			remove { _SubGraphCollapsed -= value; }
		}

		/// <summary>
		/// This event is raised when the user has expanded selected Groups.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of expanded groups.
		/// </remarks>
		public event EventHandler<DiagramEvent> SubGraphExpanded
		{
			add { _SubGraphExpanded += value; }
			remove { _SubGraphExpanded -= value; }
		}

		/// <summary>
		/// This event is raised when the user has changed the text of a <see cref="TextBlock"/> by in-place editing.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the edited TextBlock and the
		/// <see cref="DiagramEvent.Parameter"/> is its original text.
		/// </remarks>
		public event EventHandler<DiagramEvent> TextEdited
		{
			add { _TextEdited += value; }
			remove { _TextEdited -= value; }
		}

		/// <summary>
		/// This event is raised when the user has collapsed selected Nodes with subtrees.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of collapsed nodes.
		/// </remarks>
		public event EventHandler<DiagramEvent> TreeCollapsed
		{
			add { _TreeCollapsed += value; }
			remove { _TreeCollapsed -= value; }
		}

		/// <summary>
		/// This event is raised when the user has expanded selected Nodes with subtrees.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is the collection of expanded nodes.
		/// </remarks>
		public event EventHandler<DiagramEvent> TreeExpanded
		{
			add { _TreeExpanded += value; }
			remove { _TreeExpanded -= value; }
		}

		/// <summary>
		/// This event is raised when the <see cref="ViewportBounds"/> have changed, by scrolling, zooming or resizing.
		/// </summary>
		/// <remarks>
		/// The <see cref="DiagramEvent.Subject"/> is a tuple of the old scale, the old position, the old viewport bounds,
		/// the old viewport size in pixels, the canvas size, and whether only scrolling happened;
		/// the <see cref="DiagramEvent.Parameter"/> is the old viewport bounds.
		/// </remarks>
		public event EventHandler<DiagramEvent> ViewportBoundsChanged
		{
			add { _ViewportBoundsChanged += value; }
			remove { _ViewportBoundsChanged -= value; }
		}

		#endregion

		#region raising events

		/// <summary>
		/// Calls the given handlers, if any, with a new <see cref="DiagramEvent"/> of this diagram.
		/// </summary>
		private void _RaiseDiagramEvent(EventHandler<DiagramEvent>? handlers, DiagramEventName name, object? subject, object? parameter)
		{
			if (handlers == null) return;
			var e = new DiagramEvent
			{
				Diagram = this,
				Name = name,
				Subject = subject!,
				Parameter = parameter!
			};
			handlers(this, e);
		}

		internal void RaiseInitialAnimationStarting(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_InitialAnimationStarting, DiagramEventName.InitialAnimationStarting, subject, parameter);
		}

		internal void RaiseAnimationStarting(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_AnimationStarting, DiagramEventName.AnimationStarting, subject, parameter);
		}

		internal void RaiseAnimationFinished(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_AnimationFinished, DiagramEventName.AnimationFinished, subject, parameter);
		}

		internal void RaiseBackgroundSingleClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_BackgroundSingleClicked, DiagramEventName.BackgroundSingleClicked, subject, parameter);
		}

		internal void RaiseBackgroundDoubleClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_BackgroundDoubleClicked, DiagramEventName.BackgroundDoubleClicked, subject, parameter);
		}

		internal void RaiseBackgroundContextClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_BackgroundContextClicked, DiagramEventName.BackgroundContextClicked, subject, parameter);
		}

		internal void RaiseElementSingleClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ElementSingleClicked, DiagramEventName.ElementSingleClicked, subject, parameter);
		}

		internal void RaiseElementDoubleClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ElementDoubleClicked, DiagramEventName.ElementDoubleClicked, subject, parameter);
		}

		internal void RaiseElementContextClicked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ElementContextClicked, DiagramEventName.ElementContextClicked, subject, parameter);
		}

		internal void RaiseChangingSelection(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ChangingSelection, DiagramEventName.ChangingSelection, subject, parameter);
		}

		internal void RaiseChangedSelection(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ChangedSelection, DiagramEventName.ChangedSelection, subject, parameter);
		}

		internal void RaiseClipboardChanged(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ClipboardChanged, DiagramEventName.ClipboardChanged, subject, parameter);
		}

		internal void RaiseClipboardPasted(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ClipboardPasted, DiagramEventName.ClipboardPasted, subject, parameter);
		}

		internal void RaiseDocumentBoundsChanged(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_DocumentBoundsChanged, DiagramEventName.DocumentBoundsChanged, subject, parameter);
		}

		internal void RaiseExternalElementsDropped(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_ExternalElementsDropped, DiagramEventName.ExternalElementsDropped, subject, parameter);
		}

		/// <summary>
		/// Raises <see cref="GainedFocus"/>; the host calls this when its control gets the keyboard focus.
		/// </summary>
		internal void RaiseGainedFocus(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_GainedFocus, DiagramEventName.GainedFocus, subject, parameter);
		}

		internal void RaiseInitialLayoutCompleted(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_InitialLayoutCompleted, DiagramEventName.InitialLayoutCompleted, subject, parameter);
		}

		/// <summary>
		/// Raises <see cref="DrawInvalidated"/>.
		/// </summary>
		internal void RaiseInvalidateDraw(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_InvalidateDraw, DiagramEventName.InvalidateDraw, subject, parameter);
		}

		internal void RaiseLayoutCompleted(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_LayoutCompleted, DiagramEventName.LayoutCompleted, subject, parameter);
		}

		/// <summary>
		/// Raises <see cref="LostFocus"/>; the host calls this when its control loses the keyboard focus.
		/// </summary>
		internal void RaiseLostFocus(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_LostFocus, DiagramEventName.LostFocus, subject, parameter);
		}

		internal void RaiseModified(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_Modified, DiagramEventName.Modified, subject, parameter);
		}

		internal void RaiseLinkDrawn(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_LinkDrawn, DiagramEventName.LinkDrawn, subject, parameter);
		}

		internal void RaiseLinkRelinked(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_LinkRelinked, DiagramEventName.LinkRelinked, subject, parameter);
		}

		internal void RaiseLinkReshaped(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_LinkReshaped, DiagramEventName.LinkReshaped, subject, parameter);
		}

		internal void RaisePartCreated(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_PartCreated, DiagramEventName.PartCreated, subject, parameter);
		}

		/// <summary>
		/// Raises <see cref="PartResized"/>, for the tool that resizes parts.
		/// </summary>
		internal void RaisePartResized(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_PartResized, DiagramEventName.PartResized, subject, parameter);
		}

		internal void RaisePartRotated(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_PartRotated, DiagramEventName.PartRotated, subject, parameter);
		}

		internal void RaiseSelectionMoved(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionMoved, DiagramEventName.SelectionMoved, subject, parameter);
		}

		internal void RaiseSelectionCopied(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionCopied, DiagramEventName.SelectionCopied, subject, parameter);
		}

		internal void RaiseSelectionDeleting(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionDeleting, DiagramEventName.SelectionDeleting, subject, parameter);
		}

		internal void RaiseSelectionDeleted(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionDeleted, DiagramEventName.SelectionDeleted, subject, parameter);
		}

		internal void RaiseSelectionGrouped(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionGrouped, DiagramEventName.SelectionGrouped, subject, parameter);
		}

		internal void RaiseSelectionUngrouped(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SelectionUngrouped, DiagramEventName.SelectionUngrouped, subject, parameter);
		}

		internal void RaiseSubGraphCollapsed(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SubGraphCollapsed, DiagramEventName.SubGraphCollapsed, subject, parameter);
		}

		internal void RaiseSubGraphExpanded(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_SubGraphExpanded, DiagramEventName.SubGraphExpanded, subject, parameter);
		}

		internal void RaiseTextEdited(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_TextEdited, DiagramEventName.TextEdited, subject, parameter);
		}

		internal void RaiseTreeCollapsed(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_TreeCollapsed, DiagramEventName.TreeCollapsed, subject, parameter);
		}

		internal void RaiseTreeExpanded(object? subject = null, object? parameter = null)
		{
			_RaiseDiagramEvent(_TreeExpanded, DiagramEventName.TreeExpanded, subject, parameter);
		}

		/// <summary>
		/// Raises <see cref="ViewportBoundsChanged"/> with a copy of the given info as the subject and
		/// the old viewport bounds as the parameter.
		/// </summary>
		internal void RaiseViewportBoundsChanged((double, Point, Rect, Size, Size, bool) info, Rect oldbounds)
		{
			_RaiseDiagramEvent(_ViewportBoundsChanged, DiagramEventName.ViewportBoundsChanged, info, oldbounds);
		}

		#endregion
	}
}
