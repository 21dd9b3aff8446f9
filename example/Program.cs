// A window with a Palette, a Diagram and an Overview of the Diagram.
// Drag nodes from the Palette into the Diagram; click the text of a selected node to edit it.
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Northwoods.Go;
using Northwoods.Go.Avalonia;
using Northwoods.Go.Models;
using Point = Northwoods.Go.Point;

AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

class Model : GraphLinksModel<NodeData, string, object, LinkData, string, string> { }

class NodeData : Model.NodeData
{
	public string Color { get; set; } = "lightblue";
}

class LinkData : Model.LinkData { }

class App : Application
{
	public override void Initialize()
	{
		Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			desktop.MainWindow = MakeWindow();
		}
		base.OnFrameworkInitializationCompleted();
	}

	// A rounded box whose colour and text come from the node data; its location is saved back to the data.
	static Node MakeNodeTemplate()
	{
		return new Node("Auto")
			.BindTwoWay("Location")
			.Add(
				new Shape("RoundedRectangle") { StrokeWidth = 0 }
					.Bind("Fill", "Color"),
				new TextBlock { Margin = 8, Editable = true }
					.BindTwoWay("Text")
			);
	}

	static Avalonia.Controls.Window MakeWindow()
	{
		var diagram = new Diagram();
		diagram.UndoManager.IsEnabled = true;
		diagram.NodeTemplate = MakeNodeTemplate();
		// a group draws a tinted box around its members, below its title
		diagram.GroupTemplate = new Group("Vertical")
			.Add(
				new TextBlock { Font = new Font("Segoe UI", 14, FontWeight.Bold) }
					.Bind("Text"),
				new Panel("Auto").Add(
					new Shape("RoundedRectangle") { Fill = "rgba(128,128,255,0.15)", Stroke = "slateblue" },
					new Placeholder { Padding = 10 }
				)
			);
		diagram.LinkTemplate = new Link { Routing = LinkRouting.Orthogonal, Corner = 5 }
			.Add(
				new Shape { StrokeWidth = 2, Stroke = "gray" },
				new Shape { ToArrow = "Standard", Fill = "gray", Stroke = null }
			);
		diagram.Model = new Model
		{
			NodeDataSource = new List<NodeData>
			{
				new() { Key = "G", Text = "Group", IsGroup = true },
				new() { Key = "Alpha", Text = "Alpha", Color = "lightblue", Location = new Point(0, 0) },
				new() { Key = "Beta", Text = "Beta", Color = "orange", Location = new Point(150, 0), Group = "G" },
				new() { Key = "Gamma", Text = "Gamma", Color = "lightgreen", Location = new Point(150, 90), Group = "G" },
				new() { Key = "Delta", Text = "Delta", Color = "pink", Location = new Point(0, 180) },
			},
			LinkDataSource = new List<LinkData>
			{
				new() { From = "Alpha", To = "Beta" },
				new() { From = "Alpha", To = "Gamma" },
				new() { From = "Gamma", To = "Delta" },
				new() { From = "Delta", To = "Alpha" },
			}
		};

		var palette = new Palette { NodeTemplate = MakeNodeTemplate() };
		palette.Model = new Model
		{
			NodeDataSource = new List<NodeData>
			{
				new() { Key = "Blue", Text = "Blue", Color = "lightblue" },
				new() { Key = "Orange", Text = "Orange", Color = "orange" },
				new() { Key = "Green", Text = "Green", Color = "lightgreen" },
			}
		};

		var overview = new Overview { Observed = diagram };

		// the Palette above the Overview on the left, the Diagram on the right
		var grid = new Avalonia.Controls.Grid
		{
			ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("160,*"),
			RowDefinitions = new Avalonia.Controls.RowDefinitions("*,160"),
		};
		var paletteControl = new DiagramControl(palette) { Background = Avalonia.Media.Brushes.WhiteSmoke };
		var overviewControl = new DiagramControl(overview);
		var diagramControl = new DiagramControl(diagram);
		Avalonia.Controls.Grid.SetRow(overviewControl, 1);
		Avalonia.Controls.Grid.SetColumn(diagramControl, 1);
		Avalonia.Controls.Grid.SetRowSpan(diagramControl, 2);
		grid.Children.Add(paletteControl);
		grid.Children.Add(overviewControl);
		grid.Children.Add(diagramControl);

		return new Avalonia.Controls.Window { Title = "Diagram example", Width = 900, Height = 600, Content = grid };
	}
}
