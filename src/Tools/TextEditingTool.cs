using Avalonia.Controls;

namespace Northwoods.Go.Tools
{
    /// <summary>
    /// This tool lets the user change the value of a <see cref="TextBlock.Text"/> property of a <see cref="TextBlock"/> via a text editor.
    /// When the user is entering text (the text editor is visible),
    /// if the user presses the Tab key, the editor is accepted and then the editor appears on the next editable text block.
    /// </summary>
    public class TextEditingTool : Tool
    {
        /// <summary>
        /// Constructs a TextEditingTool with the name "TextEditing".
        /// </summary>
        public TextEditingTool()
        {
            Name = "TextEditing";
            _TemporaryTextBlock = (TextBlock)new TextBlock();
            _TextBlock = null;
            _Starting = TextEditingStarting.SingleClickSelected;
            _TextValidation = null;
            _State = TextEditingState.None;
            _MinimumEditorScale = 1;
            _SelectsTextOnActivate = true;
            _CurrentTextEditor = null;
            SetupDefaultEditor(_DefaultTextEditor);
        }

        /// <summary>
        /// A scratch copy of the edited block, replaced on each activation, that is used only for
        /// measuring text.
        /// </summary>
        private TextBlock? _TemporaryTextBlock; // used during measuring
        private TextBlock? _TextBlock;
        private TextEditingStarting _Starting;
        private Func<TextBlock, string, string, bool>? _TextValidation;
        private TextEditingState _State;
        private double _MinimumEditorScale;
        private bool _SelectsTextOnActivate;
        private IHostInfo? _CurrentTextEditor;
        private IHostInfo? _DefaultTextEditor;
        internal ITextEditingToolHelper? _ToolHelper;
        /// <summary>
        /// Static, so only one TextEditingTool across all diagrams can be editing at a time.
        /// </summary>
        private static TextEditingTool? _RunningInstance;

        [Undocumented]
        public void SetupDefaultEditor(IHostInfo? hostinfo)
        {
            _ToolHelper?.SetupDefaultEditor();
        }

        /// <summary>
        /// Gets or sets the <see cref="TextBlock"/> whose text should be edited.
        /// </summary>
        public TextBlock? TextBlock
        {
            get => _TextBlock;
            set => _TextBlock = value;
        }

        /// <summary>
        /// Gets or sets the editor currently used for editing a TextBlock's text.
        /// </summary>
        /// <remarks>
        /// When the value of <see cref="TextBlock.TextEditor"/> is not null this value will be that,
        /// instead of the value of <see cref="DefaultTextEditor"/>.
        /// </remarks>
        public IHostInfo? CurrentTextEditor
        {
            get => _CurrentTextEditor;
            set => _CurrentTextEditor = value;
        }

        /// <summary>
        /// Gets or sets the default editor used for editing some TextBlock's text.
        /// </summary>
        /// <remarks>
        /// If the TextBlock supplies a non-null <see cref="TextBlock.TextEditor"/>, that is what will be used
        /// for editing its text, ignoring this value.
        /// </remarks>
        public IHostInfo? DefaultTextEditor
        {
            get => _DefaultTextEditor;
            set => _DefaultTextEditor = value;
        }

        /// <summary>
        /// Gets or sets the condition for starting a text editing session.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The default value is <see cref="TextEditingStarting.SingleClickSelected"/>, which requires the part to be selected already.
        /// With <see cref="TextEditingStarting.DoubleClick"/> a double-click is required.
        /// </para>
        /// </remarks>
        public TextEditingStarting Starting
        {
            get => _Starting;
            set => _Starting = value;
        }

        /// <summary>
        /// Decide whether to try to start this tool: that there is no other active TextEditingTool,
        /// that the mouse didn't move, and that there is an editable TextBlock object at the mouse-down point
        /// whose part can be edited.
        /// </summary>
        /// <returns></returns>
        /// <remarks>
        /// <para>
        /// Always call this base method (<c>base.CanStart()</c>) when overriding this function,
        /// in order to check for when the tool is explicitly disabled.
        /// </para>
        /// </remarks>
        public override bool CanStart()
        {
            if (!IsEnabled)
            {
                return false;
            }

            var diagram = Diagram;
            if (diagram == null || diagram.IsReadOnly)
            {
                return false;
            }

            // don't allow multiple active TextEditingTools
            if (_RunningInstance != null && _RunningInstance != this)
            {
                // but hey, maybe the old one got stuck, so check to make sure
                _RunningInstance.AcceptText(TextEditingAccept.MouseDown); // try to accept edit
                if (_RunningInstance != null && _RunningInstance != this)
                {
                    // nope, still an old one, so don't start this one
                    return false;
                }
            }

            var e = diagram.LastInput;
            if (!e.Left)
            {
                return false; // non-left button cannot be used
            }

            // This tool cannot start when the mouse has moved too far
            if (IsBeyondDragSize())
            {
                return false;
            }

            var p = e.DocumentPoint;
            var obj = diagram.FindElementAt(p);
            if (obj == null)
            {
                return false;
            }

            if (obj is not Northwoods.Go.TextBlock)
            { // must be a TextBlock
                return false;
            }

            // The part is dereferenced here before the null check on it below, so a TextBlock
            // without a part would fail at this line.
            if (!((TextBlock)obj).Editable || !obj.Part.CanEdit())
            { // must be editable
                return false;
            }

            var part = obj.Part;
            if (part == null)
            {
                return false;
            }

            if (Starting == TextEditingStarting.SingleClickSelected)
            {
                if (!part.IsSelected)
                {
                    return false;
                }
            }
            else if (Starting == TextEditingStarting.DoubleClick)
            {
                // Check that a double-click has just been registered
                if (e.ClickCount < 2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Start a text editing session, and track that this instance is running.
        /// </summary>
        public override void DoStart()
        {
            // Set before activation, so concurrent CanStart calls see this instance even if
            // DoActivate returns early.
            _RunningInstance = this;

            if (TextBlock != null)
            {
                DoActivate();
            }
        }

        /// <summary>
        /// Show a text editor in place of the TextBlock.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Showing the editor calls <see cref="IHostInfo.Show"/> with the view of the editor:
        /// either the <see cref="TextBlock.TextEditor"/> or if that is null, the <see cref="DefaultTextEditor"/>.
        /// </para>
        /// </remarks>
        public override void DoActivate()
        {
            // Guards against repeated activation, for example when DoStart and DoMouseUp both call
            // it.
            if (IsActive)
            {
                return; // don't call this twice in a row
            }

            var diagram = Diagram;
            if (diagram == null)
            {
                return;
            }

            var tb = TextBlock;
            if (tb == null)
            {
                tb = diagram.FindElementAt(diagram.LastInput.DocumentPoint) as TextBlock;
            }

            if (tb == null)
            {
                return; // must have a TextBlock
            }

            // Kept so that AcceptText and DoError work on the same block the editor was opened
            // for.
            TextBlock = tb; // in case it wasn't set before

            // require a Part in order to commit any possible changes
            if (tb.Part == null)
            {
                return;
            }

            // Running animations are stopped so the block does not move from under the editor
            // while it is shown.
            diagram.AnimationManager.StopAnimation();

            IsActive = true;
            _State = TextEditingState.Active;

            // A TextEditor on the block itself takes priority over the tool's default editor.
            IHostInfo? editor = DefaultTextEditor;
            if (tb.TextEditor != null)
            {
                editor = tb.TextEditor;
            }

            if (editor == null)
            {
                StopTool();
                return;
            }

            _TemporaryTextBlock = TextBlock.Copy() as TextBlock;

            var textArea = new Rect(TextBlock.GetDocumentPoint(Spot.TopLeft), TextBlock.GetDocumentPoint(Spot.BottomRight));
            // Scrolls the block's document bounds into view before the editor is placed over it.
            diagram.ScrollToRect(textArea);

            editor.Show(tb, diagram, this);
            CurrentTextEditor = editor;
        }

        /// <summary>
        /// Cancel a text editing session by calling <see cref="Tool.StopTool"/>.
        /// </summary>
        public override void DoCancel()
        {
            StopTool();
        }

        /// <summary>
        /// If not currently a text block for editing, start this tool.
        /// </summary>
        public override void DoMouseUp()
        {
            if (CanStart()) DoActivate();
        }

        /// <summary>
        /// If waiting on the text editor, call <see cref="AcceptText"/> with "mouse-down".
        /// </summary>
        public override void DoMouseDown()
        {
            if (IsActive)
            {
                AcceptText(TextEditingAccept.MouseDown);
            }
        }

        /// <summary>
        /// This is an important virtual function, called when one is done editing.
        /// </summary>
        /// <param name="reason"></param>
        /// <remarks>
        /// <para>
        /// This function is called for these reasons:
        /// </para>
        /// <list type="table">
        /// <listheader><term>Reasons</term><description>Description</description></listheader>
        /// <item><term>mousedown</term><description>clicked in the diagram while editing</description></item>
        /// <item><term>lostfocus</term><description>clicked on a different part of the app, not the diagram</description></item>
        /// <item><term>tab</term><description>user hits the Tab key</description></item>
        /// <item><term>enter</term><description>user hits the Enter key on a single-line editor</description></item>
        /// </list>
        /// <para>
        /// This normally commits the edited text and stops this tool.
        /// However if <see cref="IsValidText"/> returns false the editor
        /// continues to be displayed.
        /// </para>
        /// <para>
        /// Call <see cref="DoCancel"/> to cancel the text edit without any validation or transaction processing.
        /// </para>
        /// </remarks>
        public virtual void AcceptText(TextEditingAccept reason)
        {
            switch (reason)
            {
                case TextEditingAccept.MouseDown:
                    {
                        // A session that has already been validated is not accepted again. Only
                        // the Active, Invalid and Editing states move on to Validating, which
                        // stops re-entry during commit.
                        if (_State is not TextEditingState.Validated)
                        {
                            if (_State is TextEditingState.Active or TextEditingState.Invalid or TextEditingState.Editing)
                            {
                                _State = TextEditingState.Validating;
                                DoAcceptText();
                            }
                        }

                        break;
                    }

                case TextEditingAccept.LostFocus:
                case TextEditingAccept.Tab:
                case TextEditingAccept.Enter:
                {
                    // allow Enter to insert a newline into the text entered
                    if (TextEditingAccept.Enter == reason && TextBlock.IsMultiline)
                    {
                        return;
                    }

                    if (_State is TextEditingState.Active or TextEditingState.Invalid or TextEditingState.Editing)
                    {
                        _State = TextEditingState.Validating;
                        DoAcceptText();
                    }

                    break;
                }
            }
        }

        private void DoAcceptText()
        {
            var tb = TextBlock;
            var diagram = Diagram;
            var ced = CurrentTextEditor;
            if (tb != null && ced != null)
            {
                var oldstring = tb.Text;
                var newstring = "";
                newstring = ced.Value() as string;

                // On failure the state becomes Invalid, so a later accept tries again, and the
                // editor stays open with the user's text.
                if (!IsValidText(tb, oldstring, newstring))
                {
                    // failed validation!
                    _State = TextEditingState.Invalid;
                    DoError(oldstring, newstring);
                    ced.Show(tb, diagram, this);
                    return;
                }

                StartTransaction(Name);
                // The state is set to Validated before the text is assigned, so any AcceptText
                // raised by change handlers during the commit does nothing.
                _State = TextEditingState.Validated;
                TransactionResult = Name;
                tb.Text = newstring;
                DoSuccess(oldstring, newstring);
                if (diagram != null) diagram.RaiseTextEdited(tb, oldstring);
                StopTransaction();
                // Stopped after the transaction is committed, so deactivation and hiding the
                // editor are not recorded in it.
                StopTool();
                // Gives keyboard focus back to the diagram after the editor closes.
                if (diagram != null) diagram.DoFocus();
            }
        }

        /// <summary>
        /// This function is called when <see cref="IsValidText"/> has returned false.
        /// </summary>
        /// <param name="oldstring"></param>
        /// <param name="newstring"></param>
        /// <remarks>
        /// This normally just calls the <see cref="TextBlock.ErrorFunction"/> and shows the editor again using
        /// <see cref="IHostInfo.Show"/>.
        /// </remarks>
        public virtual void DoError(string? oldstring, string? newstring)
        {
            var tb = TextBlock;
            tb.ErrorFunction?.Invoke(this, oldstring, newstring);

            var hi = CurrentTextEditor;
            if (hi != null)
            {
                hi.Show(tb, Diagram, this);
            }
        }

        /// <summary>
        /// This function is called when the <see cref="TextBlock.TextValidation"/> and the tool's
        /// <see cref="TextValidation"/> predicate have returned true.
        /// </summary>
        /// <param name="oldstring"></param>
        /// <param name="newstring"></param>
        public virtual void DoSuccess(string? oldstring, string? newstring)
        {
            var tb = TextBlock;
            tb.TextEdited?.Invoke(tb, oldstring, newstring);
        }

        /// <summary>
        /// Hide any active text editing widget, and stop this Tool.
        /// </summary>
        public override void DoDeactivate()
        {
            var diagram = Diagram;
            if (diagram == null)
            {
                return;
            }

            // Resetting the state lets the next session begin from None.
            _State = TextEditingState.None;
            if (CurrentTextEditor != null)
            {
                CurrentTextEditor.Hide(diagram, this);
            }

            TextBlock = null;

            IsActive = false;
        }

        /// <summary>
        /// This is called after deactivation is complete.
        /// </summary>
        [Undocumented]
        public override void DoStop()
        {
            // Frees the single-running slot so that another instance can start.
            _RunningInstance = null;
        }

        /// <summary>
        /// This can be called to focus attention on the editor text element.
        /// </summary>
        /// <remarks>
        /// This intentionally does nothing for the AvaloniaDiagram, because we don't need to do anything!
        /// </remarks>
        private void DoFocusInternal()
        {
        }

        /// <summary>
        /// This can be called to remove attention from the editor text element.
        /// </summary>
        /// <remarks>
        /// This intentionally does nothing for the AvaloniaDiagram, because we don't need to do anything!
        /// </remarks>
        private void DoBlurInternal()
        {
        }

        /// <summary>
        /// This is called when trying to do <see cref="AcceptText"/>, to validate whether the text is good.
        /// </summary>
        /// <param name="textblock"></param>
        /// <param name="oldstr"></param>
        /// <param name="newstr"></param>
        /// <returns></returns>
        /// <remarks>
        /// <para>
        /// This evaluates the optional <see cref="TextValidation"/> function of this tool and then the optional
        /// <see cref="TextBlock.TextValidation"/> function of the <paramref name="textblock"/>; both must return true.
        /// </para>
        /// </remarks>
        public virtual bool IsValidText(TextBlock textblock, string? oldstr, string? newstr)
        {
            // can provide a custom text validation function on this instance of the tool
            if (TextValidation != null)
            {
                // The tool's validator runs first, and a false result skips the block's own
                // validator.
                if (!TextValidation(textblock, oldstr, newstr))
                {
                    return false;
                }
            }

            // or on the TextBlock
            if (textblock.TextValidation != null)
            {
                if (!textblock.TextValidation(textblock, oldstr, newstr))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets or sets an optional function that determines whether it a particular TextBlock's text may have been changed by the user.
        /// </summary>
        /// <remarks>
        /// <para>
        /// It is called by <see cref="IsValidText"/>,
        /// if defined, in addition to <see cref="TextBlock.TextValidation"/> if defined.
        /// </para>
        /// <para>
        /// The default value is null -- no validation is done other than as on the <see cref="TextBlock"/>.
        /// </para>
        /// </remarks>
        public Func<TextBlock, string, string, bool>? TextValidation
        {
            get => _TextValidation;
            set => _TextValidation = value;
        }

        /// <summary>
        /// It limits how small the editor can get when focusing on small-scale text.
        /// </summary>
        /// <remarks>
        /// The default value is 1.0: don't make the editor smaller than at the normal scale, when panning out.
        /// </remarks>
        internal double MinimumEditorScale
        {
            get => _MinimumEditorScale;
            set => _MinimumEditorScale = value;
        }

        /// <summary>
        /// Gets or sets whether a text block begins editing, it should select all of its existing contents.
        /// </summary>
        public bool SelectsTextOnActivate
        {
            get => _SelectsTextOnActivate;
            set => _SelectsTextOnActivate = value;
        }

        /// <summary>
        /// Gets or sets a value that records the progress of the text editing session, to prevent recursion.
        /// </summary>
        public TextEditingState State
        {
            get => _State;
            set
            {
                if (_State != value)
                {
                    _State = value;
                }
            }
        }

        /// <summary>
        /// Given some text, measure how much space it would take.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        /// <remarks>
        /// Requires that the TextBlock is not null.
        /// This is used for measuring New Lines.
        /// </remarks>
        public TextBlock MeasureTemporaryTextBlock(string text)
        {
            var tb = _TemporaryTextBlock;
            tb.Text = text;
            // Width is limited to the block's last available width and height is unlimited, so
            // wrapping matches the displayed block.
            tb.Measure(TextBlock._LastAvailableWidth, double.PositiveInfinity, 0, 0);

            return tb;
        }
    }
}
