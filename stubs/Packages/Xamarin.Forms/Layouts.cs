// Stand-in for Xamarin.Forms (not served by NuGet here): visual elements and layouts; they hold their properties. No renderer: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Xamarin.Forms
{
    public class VisualElement : Element
    {
        /// <summary>
        /// These properties hold plain values and raise no PropertyChanged, unlike the bindable
        /// properties of Xamarin.Forms, which raise it on each change.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public Color BackgroundColor { get; set; } = Color.Default;
        public double WidthRequest { get; set; } = -1;
        public double HeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        /// <summary>Nothing is laid out: Width and Height stay -1.</summary>
        public double Width { get; } = -1;
        public double Height { get; } = -1;

        /// <summary>No layout engine: the request is WidthRequest/HeightRequest (0 where not set).</summary>
        public virtual SizeRequest Measure(double widthConstraint, double heightConstraint, MeasureFlags flags = MeasureFlags.None)
            => new SizeRequest(new Size(Math.Max(0, WidthRequest), Math.Max(0, HeightRequest)));
    }

    public class View : VisualElement
    {
        public LayoutOptions HorizontalOptions { get; set; } = LayoutOptions.Fill;
        public LayoutOptions VerticalOptions { get; set; } = LayoutOptions.Fill;
        public Thickness Margin { get; set; }
    }

    /// <summary>A child list that sets the children's Parent.</summary>
    public class ElementCollection<T> : Collection<T> where T : Element
    {
        readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); if (item != null) item.Parent = owner; }
        protected override void SetItem(int index, T item) { Detach(this[index]); base.SetItem(index, item); if (item != null) item.Parent = owner; }
        protected override void RemoveItem(int index) { Detach(this[index]); base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var i in this) Detach(i); base.ClearItems(); }
        void Detach(T item) { if (item != null && item.Parent == owner) item.Parent = null; }
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    /// <summary>Each concrete layout exposes the list as its own Children property (so reflection finds exactly one).</summary>
    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        internal readonly ElementCollection<T> InternalChildren;
        protected Layout() { InternalChildren = CreateChildren(); }
        internal virtual ElementCollection<T> CreateChildren() => new ElementCollection<T>(this);
        internal override IEnumerable<Element> LogicalChildrenCore() => InternalChildren;
    }

    public class StackLayout : Layout<View>
    {
        public IList<View> Children => InternalChildren;
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    [ContentProperty(nameof(Content))]
    public class ContentView : Layout
    {
        View content;
        public View Content { get => content; set { if (content != null && content.Parent == this) content.Parent = null; content = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> LogicalChildrenCore() { if (content != null) yield return content; }
    }

    public class Frame : ContentView
    {
        public Frame() { Padding = 20; }
        public float CornerRadius { get; set; } = -1;
    }

    [ContentProperty(nameof(Content))]
    public class ScrollView : Layout
    {
        View content;
        public View Content { get => content; set { if (content != null && content.Parent == this) content.Parent = null; content = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> LogicalChildrenCore() { if (content != null) yield return content; }
    }

    public sealed class RowDefinition : BindableObject
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition : BindableObject
    {
        public GridLength Width { get; set; } = GridLength.Star;
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition> { }
    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition> { }

    public class Grid : Layout<View>
    {
        /// <summary>
        /// A plain list here: Xamarin.Forms' Grid.Children also offers Add overloads that take a
        /// column and row, which this stub lacks.
        /// </summary>
        public IList<View> Children => InternalChildren;
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);

        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new ColumnDefinitionCollection();
        public double RowSpacing { get; set; } = 6;
        public double ColumnSpacing { get; set; } = 6;

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty);
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
    }

    public sealed class Constraint
    {
        readonly Func<RelativeLayout, double> measure;
        Constraint(Func<RelativeLayout, double> measure) { this.measure = measure; }
        public static Constraint Constant(double size) => new Constraint(_ => size);
        public static Constraint RelativeToParent(Func<RelativeLayout, double> measure) => new Constraint(measure);
        /// <summary>Evaluates the constraint against a layout (nothing does this by itself: there is no layout pass).</summary>
        public double Compute(RelativeLayout parent) => measure(parent);
    }

    public class RelativeLayout : Layout<View>
    {
        public static readonly BindableProperty XConstraintProperty = BindableProperty.CreateAttached("XConstraint", typeof(Constraint), typeof(RelativeLayout));
        public static readonly BindableProperty YConstraintProperty = BindableProperty.CreateAttached("YConstraint", typeof(Constraint), typeof(RelativeLayout));
        public static readonly BindableProperty WidthConstraintProperty = BindableProperty.CreateAttached("WidthConstraint", typeof(Constraint), typeof(RelativeLayout));
        public static readonly BindableProperty HeightConstraintProperty = BindableProperty.CreateAttached("HeightConstraint", typeof(Constraint), typeof(RelativeLayout));

        internal override ElementCollection<View> CreateChildren() => new RelativeElementCollection(this);
        public RelativeElementCollection Children => (RelativeElementCollection)InternalChildren;

        public static Constraint GetXConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(XConstraintProperty);
        public static void SetXConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(XConstraintProperty, value);
        public static Constraint GetYConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(YConstraintProperty);
        public static void SetYConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(YConstraintProperty, value);
        public static Constraint GetWidthConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(WidthConstraintProperty);
        public static void SetWidthConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(WidthConstraintProperty, value);
        public static Constraint GetHeightConstraint(BindableObject bindable) => (Constraint)bindable.GetValue(HeightConstraintProperty);
        public static void SetHeightConstraint(BindableObject bindable, Constraint value) => bindable.SetValue(HeightConstraintProperty, value);

        public sealed class RelativeElementCollection : ElementCollection<View>
        {
            internal RelativeElementCollection(RelativeLayout owner) : base(owner) { }
            public void Add(View view, Constraint xConstraint = null, Constraint yConstraint = null, Constraint widthConstraint = null, Constraint heightConstraint = null)
            {
                if (xConstraint != null) SetXConstraint(view, xConstraint);
                if (yConstraint != null) SetYConstraint(view, yConstraint);
                if (widthConstraint != null) SetWidthConstraint(view, widthConstraint);
                if (heightConstraint != null) SetHeightConstraint(view, heightConstraint);
                base.Add(view);
            }
        }
    }
}
