/*
 * Adornment is a temporary Part that decorates an element living in some other Part, such as a
 * selection handle or a tool's visual feedback. All three constructors run Init, so every instance
 * starts non-resizable on the "Adornment" layer. The AdornedElement setter keeps the adorned
 * Part's adornment registration, keyed by Category, in step with the element. Element insert and
 * remove events keep the cached Placeholder reference current. Show and Hide let a tool put the
 * adornment into a diagram's "Tool" layer and take it out again, and Show sets Category before
 * AdornedElement because registration uses it. The fluent methods at the end forward to generic
 * helpers and return this instance typed as Adornment, so calls can be chained.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go {
    /// <summary>
    /// An Adornment is a special kind of temporary Part
    /// that is associated with, and decorates, a GraphObject in another Part.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An Adornment adorns a specific <see cref="AdornedElement">element</see> of a Part;
    /// the Part holding that element is its <see cref="AdornedPart"/>.
    /// </para>
    /// </remarks>
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    public class Adornment : Part, IShowHidable {

        /// <summary>
        /// The decorated element, which normally belongs to a different Part. Assign it through the
        /// AdornedElement property so the Part's adornment registration stays consistent; clones
        /// reset it to null.
        /// </summary>
        GraphObject _AdornedElement;

        /// <summary>
        /// Cached Placeholder found in this Adornment's visual tree. RaisePartChangedEvent sets and
        /// clears it as elements are inserted and removed, and only the first Placeholder found is
        /// kept.
        /// </summary>
        Placeholder _Placeholder;

        internal double _OldPointsCount;

        internal bool _WasResegmentable;

        /// <summary>
        /// Init resets this to null, so every constructor starts with it unset.
        /// </summary>
        internal List<Rect> _ChildrenBounds;

        /// <summary>
        /// Shared setup for all three constructors. The AND with the complement clears only the
        /// Resizable bit and leaves every other flag unchanged. The layer name set here is a
        /// default, and Show later changes it to "Tool".
        /// </summary>
        void Init() {
            _PartFlags &= ~PartFlags.Resizable;
            _LayerName = "Adornment";
            _ChildrenBounds = null;
        }

        /// <summary>
        /// 建構函數創建一個裝飾對象。
        /// </summary>
        public Adornment() {
            Init();
        }
        /// <summary>
        /// 此構造函數創建使用指定面板佈局的裝飾實例。
        /// </summary>
        /// <param name="type">
        /// 面板佈局。
        /// </param>
        public Adornment(PanelLayout type) : base(type) {
            Init();
        }
        /// <summary>
        /// 此構造函數創建使用指定面板類型的裝飾實例。
        /// </summary>
        /// <param name="type">
        /// 此參數的值是一個字符串，表示面板類型。
        /// </param>
        public Adornment(string type) : base(type) {
            Init();
        }

        [Undocumented]
        protected override void CloneProtected(GraphObject c) {
            // The base class copies the shared state first. The copy's adorned element and
            // placeholder are then cleared, so the clone is not registered with the original's
            // Part and does not point into the original's visual tree.
            base.CloneProtected(c);
            var cc = (Adornment)c;
            cc._AdornedElement = null;
            cc._Placeholder = null;
        }

        [Undocumented]
        public override string ToString() {
            // For example, Category "Selection" with no adorned part yields
            // "Adornment(Selection)". With an adorned part, that part's ToString text follows
            // directly, with no separator.
            var part = AdornedPart;
            return "Adornment(" + Category + ")" + (part != null ? part.ToString() : "");
        }

        [Undocumented]
        public override void UpdateRelationshipsFromData() {
            // nothing to do for Adornments
        }

#pragma warning disable 1591
        /// <summary>
        /// Has effect only when the adorned element is a Shape inside a Link, and returns silently
        /// otherwise. AdornedElement must be non-null, because its Part is read before any check.
        /// </summary>
        internal void MakeShapeGeometry(bool force) {
            var lnk = AdornedElement.Part;
            var ao = AdornedElement;
            var link = lnk as Link;
            if (link == null) return;
            if (!(ao is Shape)) return;
            var path = link.Path;
            // tell the Link to make itself with a Geometry
            link.MakeShapeGeometry(force);
            var g = path.Geometry;
            // apply that same Geometry to every main Shape
            var es = _Elements;
            for (int i = 0, s = es.Count; i < s; i++) {
                var e = es[i];
                if (e.IsPanelMain) {
                    var sh = e as Shape;
                    if (sh != null) sh._Geometry = g;
                }
            }
        }
#pragma warning restore 1591

        // PUBLIC PROPERTIES

        /// <summary>
        /// This read-only property finds the "PLACEHOLDER" child of this Adornment, if any.
        /// </summary>
        public Placeholder Placeholder {
            get { return _Placeholder; }
        }

        /// <summary>
        /// 此裝飾所裝飾的 GraphObject，它是某個 Part 或 Part 中的一個元素。
        /// </summary>
        /// <remarks>
        /// 設置此屬性時，裝飾會從舊的 Part 中移除，並加入到新元素所在的 Part。
        /// </remarks>
        public GraphObject AdornedElement {
            get { return _AdornedElement; }
            // Worked cases: moving to another element in the same Part skips removal and registers
            // again under Category. Moving to an element in another Part removes the registration
            // from the old Part, then adds it to the new one. Setting null removes it from the old
            // Part and adds nothing. Removal uses the Category value at that moment.
            set {
                var ap = this.AdornedPart;
                Part p = null;
                if (value != null)
                    p = value.Part;
                if (ap != null) {
                    if (value == null || ap != p) {
                        ap.RemoveAdornment(this.Category);
                    }
                }
                _AdornedElement = value;
                // Registration happens only after the field is updated, so the Part receives an
                // adornment whose AdornedElement already points at the new element.
                if (p != null) p.AddAdornment(this.Category, this);
            }
        }

        /// <summary>
        /// 這是一個只讀屬性，用於調查<see cref="AdornedElement"/>位於哪個部分。
        /// </summary>
        public Part AdornedPart {
            get {
                GraphObject e = this._AdornedElement;
                // Derived on every read rather than stored. The result is null when there is no
                // adorned element or when that element is not inside a Part.
                if (e != null) return e.Part;
                return null;
            }
        }

        /// <summary>
        /// Measuring and arranging wait until the adorned Part has finished its own arrange, so the
        /// adornment lays out against final bounds. An adornment with no element, or whose element
        /// has no Part, is always ready.
        /// </summary>
        internal override bool IsReadyToMeasureArrange() {
            var e = this._AdornedElement;
            if (e == null) return true;
            var p = e.Part;
            return p == null || !p.InvalidArrange;
        }

        internal override bool IsNodeLike() {
            // Returning false keeps adornments out of node-like handling.
            return false;
        }

        [Undocumented]
        public override Group ContainingGroup {
            // Adornments never report a containing group.
            get { return null; }
        }

        internal override void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null) {
            // On insert, a Placeholder is taken either directly or from anywhere inside an
            // inserted Panel's visual tree. The first one found wins; a different second one is
            // ignored and only reported when Diagram.Debug is set.
            if (change == ChangeType.Insert && propertyname == "Elements") {
                if (newval is Placeholder ph) {
                    if (_Placeholder == null)
                        _Placeholder = ph;
                    else if (Diagram.Debug && _Placeholder != ph)
                        Trace.Error("Cannot insert a second Placeholder into the visual tree of an Adornment.");
                }
                else if (newval is Panel p) {
                    var ph2 = p.FindInVisualTree(g => g is Placeholder) as Placeholder;
                    if (ph2 != null) {
                        if (_Placeholder == null)
                            _Placeholder = ph2;
                        else if (Diagram.Debug && _Placeholder != ph2)
                            Trace.Error("Cannot insert a second Placeholder into the visual tree of an Adornment.");
                    }
                }
            } else if (change == ChangeType.Remove && propertyname == "Elements") {
                // On remove, the cache is cleared if the removed object is the Placeholder itself
                // or a Panel that contains it. Removals that do not involve it leave it unchanged.
                if (_Placeholder != null) {
                    if (oldval == _Placeholder) _Placeholder = null;
                    else if (oldval is Panel && _Placeholder.IsContainedBy(oldval as Panel)) _Placeholder = null;
                }
            }
            // The placeholder bookkeeping above runs before the base handling for every change,
            // whether or not it touched the cache.
            base.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        [Undocumented]
        public override void UpdateAdornments() {
            // no adornments to update
        }

        /// <summary>
        /// Deleting an adornment does not cascade to anything else.
        /// </summary>
        internal override void DeleteCascade() {
            // nothing to delete
        }

        /// <summary>
        /// 工具（例如 <see cref="DragSelectingTool"/>）可以調用它來指示它正在使用此對象臨時裝飾部件 <paramref name="g"/>。
        /// </summary>
        /// <param name="g">要被裝飾的元素</param>
        /// <param name="d">工具所屬的圖表</param>
        /// <param name="t">將要使用此裝飾的工具</param>
        public void Show(GraphObject g, Diagram d, Tool t) {
            this.LayerName = "Tool";
            this.Selectable = false;
            // The inverse diagram scale cancels zoom, for example scale 0.5 at diagram scale 2.
            // The Placeholder then gets scale 2, so its net scale of 2 × 0.5 × 2 = 2 matches the
            // adorned element's on-screen size.
            this.Scale = 1 / d.Scale;
            // Category must be set before AdornedElement is assigned below, because the setter
            // registers the adornment under the current Category. A ToolManager uses "ToolTip";
            // any other tool uses its Name.
            this.Category = t is ToolManager ? "ToolTip" : t.Name;
            if (this.Placeholder != null) {
                this.Placeholder.Scale = d.Scale;
            }
            Diagram od = this.Diagram;
            // Removing from a different diagram first means the adornment belongs to one diagram
            // at a time before being added to d.
            if (od != null && od != d) {
                od.Remove(this);
            }
            d.Add(this);
            // With no element to adorn, Data is set to the diagram's Model instead.
            if (g != null) {
                this.AdornedElement = g;
            } else {
                Data = d.Model;
            }
            // Bounds are ensured last, after layer, scale, category, membership and element or
            // data are all in place.
            EnsureBounds();
        }

        /// <summary>
        /// 此工具 (<paramref name="t"/>) 不再需要顯示此<see cref="Adornment"/>。
        /// </summary>
        /// <param name="d">工具所屬的圖表</param>
        /// <param name="t">將要使用此裝飾的工具</param>
        public void Hide(Diagram d, Tool t) {
            // Removes from the diagram first, then unregisters from the adorned Part under the
            // current Category. Data and AdornedElement are cleared last, so a later Show starts
            // from an unattached state.
            d.Remove(this);
            if (this.AdornedPart != null) this.AdornedPart.RemoveAdornment(this.Category);
            Data = null;
            this.AdornedElement = null;
        }

        #region fluent construction

        /// <summary>
        /// Add a GraphObject to this Adornment, accepting multiple arguments.
        /// </summary>
        [Undocumented]
        public Adornment Add(params GraphObject[] elements) => this._Add<Adornment>(elements);
        /// <summary>
        /// Every fluent method forwards to a generic helper with Adornment as the type argument and
        /// returns this instance, so calls can be chained without casts.
        /// </summary>
        [Undocumented]
        public Adornment Add(IEnumerable<GraphObject> elements) => this._Add<Adornment>(elements);
        [Undocumented]
        public Adornment Add(params RowDefinition[] rows) => this._Add<Adornment>(rows);
        [Undocumented]
        public Adornment Add(params ColumnDefinition[] cols) => this._Add<Adornment>(cols);

        [Undocumented]
        public Adornment Bind(params Binding[] bindings) => this._Bind<Adornment>(bindings);
        [Undocumented]
        public Adornment Bind(IEnumerable<Binding> bindings) => this._Bind<Adornment>(bindings);

        /// <summary>
        /// Single-name overloads pass the same name as both target and source property. The four
        /// variants of each differ only in which conversion delegate types they accept.
        /// </summary>
        [Undocumented]
        public Adornment Bind(string prop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._Bind<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string prop, TargetConversion conv, SimpleConversion backconv) =>
          this._Bind<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string prop, SimpleConversion conv, BackConversion backconv = null) =>
          this._Bind<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string prop, SimpleConversion conv, SimpleConversion backconv) =>
          this._Bind<Adornment>(prop, prop, conv, backconv);

        [Undocumented]
        public Adornment BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv) =>
          this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null) =>
          this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv) =>
          this._BindTwoWay<Adornment>(prop, prop, conv, backconv);

        [Undocumented]
        public Adornment BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._BindModel<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string prop, TargetConversion conv, SimpleConversion backconv) =>
          this._BindModel<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string prop, SimpleConversion conv, BackConversion backconv = null) =>
          this._BindModel<Adornment>(prop, prop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string prop, SimpleConversion conv, SimpleConversion backconv) =>
          this._BindModel<Adornment>(prop, prop, conv, backconv);

        /// <summary>
        /// elementSrcName is passed through unchanged to the element-binding helper, together with
        /// the property name and conversions.
        /// </summary>
        [Undocumented]
        public Adornment BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") =>
          this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") =>
          this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") =>
          this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") =>
          this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);

        /// <summary>
        /// Two-name overloads bind targetprop on this adornment to a differently named sourceprop.
        /// </summary>
        [Undocumented]
        public Adornment Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) =>
          this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) =>
          this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) =>
          this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public Adornment BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) =>
          this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) =>
          this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) =>
          this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public Adornment BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) =>
          this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) =>
          this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) =>
          this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        [Undocumented]
        public Adornment BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) =>
          this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);

        [Undocumented]
        public Adornment BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") =>
          this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") =>
          this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") =>
          this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        [Undocumented]
        public Adornment BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") =>
          this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);

        /// <summary>
        /// Sets a single property by name and returns this instance for chaining.
        /// </summary>
        [Undocumented]
        public Adornment Set(string propertyname, object value) => this._Set<Adornment>(propertyname, value);
        [Undocumented]
        public Adornment Set(Adornment obj) => this._Set<Adornment>(obj);
        [Undocumented]
        public Adornment Set(object props) => this._Set<Adornment>(props);
        /// <summary>
        /// Runs func on this instance and returns the same instance.
        /// </summary>
        [Undocumented]
        public Adornment Apply(Action<Adornment> func) => this._Apply<Adornment>(func);

        [Undocumented]
        public Adornment Trigger(params AnimationTrigger[] triggers) => this._Trigger<Adornment>(triggers);
        [Undocumented]
        public Adornment Trigger(IEnumerable<AnimationTrigger> triggers) => this._Trigger<Adornment>(triggers);
        /// <summary>
        /// The optional tuple groups the duration, an animation callback and the easing; it is
        /// passed to the trigger helper along with startCondition.
        /// </summary>
        [Undocumented]
        public Adornment Trigger(string propertyName, (int? duration, Action<Animation> func, EasingFunction easing)? animationSettings = null, StartCondition? startCondition = null) => this._Trigger<Adornment>(propertyName, animationSettings, startCondition);

        #endregion
    }
}
