/*
 * Builds the explorer window entirely in code and drives one OPC UA client session from it.
 * ConnectAsync or the retry loop in HandleLinkLost installs a UaClient in _client, and the tree is
 * then filled lazily: QueueLoad browses on the thread pool and posts the results back to the UI
 * thread, and Reflatten rebuilds the grid source so the new rows appear. Selecting a node loads
 * its attributes, and may load its history. Subscribed nodes live in _subRows and _subItems, which
 * are matched by handle, and Resubscribe turns them into a single subscription. Every background
 * callback captures the client it started with and drops its result if _client has since changed,
 * while _reconnectGen cancels stale retry loops.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace Selvirio.Rtdb.Ua.Explorer;

/// <summary>
/// Window that holds all explorer state; every field below is read and written only on the UI
/// thread, and background work reaches it through Dispatcher.UIThread.Post.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Fixed width of the BrowseName column in the node tree.
    /// </summary>
    private const double TreeColBrowse = 135.0;
    /// <summary>
    /// Shared width reused for the security combo, the write box and the attribute-name column, so
    /// those widths change together.
    /// </summary>
    private const double SharedWidth = 150.0;
    private readonly TextBox _urlBox;
    private readonly ToggleButton _optToggle;
    private readonly ComboBox _security;
    private readonly TextBox _user;
    private readonly TextBox _pass;
    private readonly Button _connBtn;
    private readonly TextBlock _statusText;
    private readonly Button _langBtn;
    private static readonly IBrush CiPageBg = Frozen(232, 236, 241);
    private static readonly IBrush CiPanelBg = Brushes.White;
    private static readonly IBrush CiHeaderText = Frozen(77, 90, 117);
    private static readonly IBrush CiMuted = Frozen(90, 106, 133);
    private static readonly IBrush GridLine = Frozen(158, 168, 182);
    private static readonly IBrush CellWhite = Brushes.White;
    /// <summary>
    /// References of this type are filtered out of browse results in QueueLoad, so type-definition
    /// links never show up as tree children.
    /// </summary>
    private static readonly NodeId HasTypeDefinitionRef = NodeId.Num(0, 40);
    private static readonly IBrush SplitHandle = Frozen(199, 207, 218);
    /// <summary>
    /// Starts as an empty placeholder and is replaced in BuildToolBar; the option toggle handler
    /// reads this field when it fires, so it always finds the real panel.
    /// </summary>
    private StackPanel _optPanel;
    private readonly TreeDataGrid _treeGrid;
    /// <summary>
    /// Set only by Reflatten; the source installed by InitGrids is not stored here, so
    /// SelectRowInTree has nothing to select into until the first rebuild.
    /// </summary>
    private HierarchicalTreeDataGridSource<NodeTag>? _treeSource;
    private readonly ObservableCollection<NodeTag> _treeRoots;
    private readonly ObservableCollection<AttrRow> _attrRows;
    private readonly TreeDataGrid _attrGrid;
    private FlatTreeDataGridSource<AttrRow>? _attrSource;
    /// <summary>
    /// The "Value" row of the attribute table for the selected node; WriteSelectedValue updates it
    /// in place after a good write.
    /// </summary>
    private AttrRow? _attrValueRow;
    private readonly TextBox _writeBox;
    private Button? _subAddBtn;
    private Button? _subRmBtn;
    private readonly ObservableCollection<SubRow> _subRows;
    private readonly TreeDataGrid _subGrid;
    private FlatTreeDataGridSource<SubRow>? _subSource;
    /// <summary>
    /// Row selected in the subscription grid; it enables the Unsubscribe button and is the row
    /// RemoveSelectedSubscription removes.
    /// </summary>
    private SubRow? _subSelected;
    private readonly ListBox _console;
    private readonly ObservableCollection<UaDataValueRow> _histRows;
    private Button? _histClearBtn;
    private Button? _histExportBtn;
    private readonly TreeDataGrid _histGrid;
    private readonly TextBox _histHours;
    private readonly TextBlock _histNode;
    private readonly ListBox _eventLog;
    /// <summary>
    /// Null while disconnected and during an auto-reconnect; callbacks compare their captured
    /// client against this reference to decide whether their result is still wanted.
    /// </summary>
    private UaClient? _client;
    /// <summary>
    /// The single live subscription, rebuilt from scratch by Resubscribe whenever the monitored set
    /// changes.
    /// </summary>
    private UaClientSubscription? _sub;
    /// <summary>
    /// Runs parallel to _subRows: each entry pairs a node with the client handle that notifications
    /// carry back, and the whole list is passed to Subscribe.
    /// </summary>
    private readonly List<(NodeId Node, uint Handle)> _subItems;
    /// <summary>
    /// Starts at 1, increases by one per added row and resets only in Disconnect, so a handle is
    /// never reused while rows from the same session remain.
    /// </summary>
    private uint _nextHandle;
    private NodeTag? _selected;
    /// <summary>
    /// True while ConnectAsync awaits the connect; it blocks a second concurrent connect and keeps
    /// the connect button disabled.
    /// </summary>
    private bool _connecting;
    private const double KeepAliveIntervalSec = 15.0;
    private DispatcherTimer? _keepAliveTimer;
    /// <summary>
    /// Allows only one keep-alive request at a time even if a send takes longer than the timer
    /// interval.
    /// </summary>
    private bool _keepAliveInFlight;
    private readonly CheckBox _autoReconnect;
    private bool _reconnecting;
    /// <summary>
    /// Generation counter bumped by every connect, disconnect and link loss; a retry loop captures
    /// its value and stops, or discards its new client, once the counter moves on.
    /// </summary>
    private int _reconnectGen;
    /// <summary>
    /// True while Reflatten swaps the grid source, so the selection handler ignores events raised
    /// by that swap and Reflatten cannot re-enter itself.
    /// </summary>
    private bool _reflattening;
    /// <summary>
    /// Node whose history is shown; history results for any other node are dropped when they
    /// arrive.
    /// </summary>
    private (NodeId Node, string Name)? _histTarget;

    /// <summary>
    /// The controls are created before the Build* methods run because those methods place these
    /// same fields into the layout; handlers are attached after Content is set, and StartDemo runs
    /// last.
    /// </summary>
    public MainWindow()
    {
        _urlBox = new TextBox { Text = "opc.tcp://127.0.0.1:4841", MinWidth = 360, VerticalAlignment = VerticalAlignment.Center, Background = CellWhite };
        _optToggle = new ToggleButton { Content = Lang.T("连接选项 ▾", "Options ▾"), VerticalAlignment = VerticalAlignment.Center, MinHeight = 32, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        _security = new ComboBox
        {
            ItemsSource = new[] { "None", "Basic256Sha256", "Basic256Sha256-asyncua" },
            SelectedIndex = 0,
            Width = SharedWidth,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _user = new TextBox { Watermark = Lang.T("匿名", "(anonymous)"), Width = 110, VerticalAlignment = VerticalAlignment.Center, Background = CellWhite };
        _pass = new TextBox { PasswordChar = '●', Width = 110, VerticalAlignment = VerticalAlignment.Center, Background = CellWhite };
        _connBtn = new Button { Content = Lang.T("连接", "Connect"), MinWidth = 90, MinHeight = 32, VerticalAlignment = VerticalAlignment.Center };
        _statusText = new TextBlock { Text = Lang.T("未连接", "Disconnected"), Foreground = CiMuted, FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        _langBtn = new Button { Content = Lang.Zh ? "EN" : "中文", MinWidth = 76, MinHeight = 30, FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // All texts are fixed when the controls are constructed, so switching language builds a
        // whole new window and hands it the live session.
        _langBtn.Click += (_, _) =>
        {
            Lang.Zh = !Lang.Zh;
            Lang.Save();
            // A handoff is built only while a client exists; during an auto-reconnect _client is
            // null, so the subscribed rows are not carried over.
            var ho = _client is not null
                ? new SessionHandoff
                {
                    Url = CurrentUrl(),
                    Opt = CurrentOptions(),
                    Subs = _subRows.Select(r => (r.Node, r.Name)).ToList()
                }
                : null;
            // Disconnect runs before the new window is created, so the old session is closed
            // before RestoreSession opens a new one with the same URL and options.
            Disconnect();
            var w = new MainWindow
            {
                Width = Width,
                Height = Height,
                WindowState = WindowState,
                Position = Position
            };
            if (ho is not null) w.RestoreSession(ho);
            // The new window becomes the desktop lifetime's MainWindow before this one closes.
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desk)
                desk.MainWindow = w;
            w.Show();
            Close();
        };
        _optPanel = new StackPanel(); // placeholder before BuildToolBar

        _treeGrid = new TreeDataGrid();
        _treeRoots = new ObservableCollection<NodeTag>();

        _attrRows = new ObservableCollection<AttrRow>();
        _attrGrid = new TreeDataGrid();
        _writeBox = new TextBox { Watermark = Lang.T("写入值", "Value"), Width = SharedWidth, Background = CellWhite, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right };

        _subRows = new ObservableCollection<SubRow>();
        _subGrid = new TreeDataGrid();

        _console = new ListBox { FontFamily = new FontFamily("Consolas, Cascadia Mono, Noto Sans Mono, WenQuanYi Micro Hei, monospace"), FontSize = 12.0, Background = CellWhite };

        _histRows = new ObservableCollection<UaDataValueRow>();
        _histGrid = new TreeDataGrid();
        _histHours = new TextBox { Text = "24", Width = 44, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Right, Background = CellWhite };
        _histNode = new TextBlock { Text = Lang.T("（先在左侧选中节点）", "(select a node on the left first)"), VerticalAlignment = VerticalAlignment.Center };

        _eventLog = new ListBox { FontFamily = new FontFamily("Consolas, Cascadia Mono, Noto Sans Mono, WenQuanYi Micro Hei, monospace"), FontSize = 12.0, Background = CellWhite };

        _subItems = new List<(NodeId, uint)>();
        _nextHandle = 1;

        // Auto-reconnect is on by default; HandleLinkLost checks this box at the moment the link
        // fails.
        _autoReconnect = new CheckBox { Content = Lang.T("自动重连", "Auto-reconnect"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center };

        Title = "Selvirio UA Explorer";
        FontFamily = new FontFamily("Noto Sans CJK SC, Source Han Sans SC, WenQuanYi Micro Hei, Microsoft YaHei, Segoe UI");
        FontSize = 14.0;
        Background = CiPageBg;
        Width = 1360;
        Height = 820;
        MinWidth = 1000;
        MinHeight = 600;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Selvirio.Rtdb.Ua.Explorer/assets/selvirio-ua-explorer-v1.9.3.ico")));
        FontFamily = new FontFamily("avares://Selvirio.Rtdb.Ua.Explorer/assets/fonts/#Cascadia Code Light, Source Han Sans SC, 思源黑体, Microsoft YaHei, sans-serif");
        // Centers content and sets a 12-pt font on every Button and ToggleButton in the window.
        foreach (var s in new[] { new Style(x => x.OfType<Button>()), new Style(x => x.OfType<ToggleButton>()) })
        {
            s.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            s.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
            s.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
            Styles.Add(s);
        }
        _treeGrid.FontSize = 12.0;
        _attrGrid.FontSize = 12.0;
        _subGrid.FontSize = 12.0;
        _histGrid.FontSize = 12.0;
        // Cell text is centered in the attribute, subscription and history grids only; the node
        // tree keeps its default alignment.
        foreach (var tg in new[] { _attrGrid, _subGrid, _histGrid })
        {
            var ac = new Style(x => x.OfType<TreeDataGridCell>());
            ac.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            tg.Styles.Add(ac);
        }
        var hs = new Style(x => x.OfType<TreeDataGridColumnHeader>());
        hs.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        Styles.Add(hs);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Main area and bottom tabs split about 0.618 : 0.382, with minimum heights so neither row
        // can collapse when the splitter is dragged.
        grid.RowDefinitions.Add(new RowDefinition(new GridLength(.618, GridUnitType.Star)) { MinHeight = 240 });
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.382, GridUnitType.Star), MinHeight = 100 });

        var toolbar = BuildToolBar();
        Grid.SetRow(toolbar, 0);
        grid.Children.Add(toolbar);

        var center = BuildCenter();
        Grid.SetRow(center, 1);
        grid.Children.Add(center);

        var consoleSplit = new GridSplitter
        {
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ResizeDirection = GridResizeDirection.Rows,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            Background = Brushes.Transparent,
        };
        Grid.SetRow(consoleSplit, 2);
        grid.Children.Add(consoleSplit);

        var bottom = BuildBottomTabs();
        bottom.FontSize = 12.0;
        var bottomPanel = new Border
        {
            Child = bottom,
            Background = CellWhite,
            BorderBrush = GridLine,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(6, 0, 6, 6),
            MinHeight = 60,
        };
        Grid.SetRow(bottomPanel, 3);
        grid.Children.Add(bottomPanel);

        Content = grid;

        // The same button connects and disconnects; while a retry loop is pending it also counts
        // as connected, so a click cancels the retries through Disconnect.
        _connBtn.Click += async (_, _) =>
        {
            if (_client is not null || _reconnecting)
                Disconnect();
            else
                await RestoreConnectAsync();
        };
        // Enter in the URL or password box connects; ConnectAsync itself ignores the request if a
        // client exists or a connect is already running.
        _urlBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = RestoreConnectAsync(); };
        _pass.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = RestoreConnectAsync(); };
        _optToggle.IsCheckedChanged += (_, _) => _optPanel.IsVisible = _optToggle.IsChecked == true;

        // Grid sources are attached only after the layout exists, and the first log line and
        // button states follow from that.
        InitGrids();
        Log("INFO", Lang.T("Selvirio UA Explorer 就绪（对端示例：opc.tcp://127.0.0.1:4841，UA Host 演示端口）", "Selvirio UA Explorer ready (peer example: opc.tcp://127.0.0.1:4841, UA Host demo port)"));
        RefreshActions();
        // Does nothing unless the demo environment variable is set.
        StartDemo();
    }

    /// <summary>
    /// Attaches sources and interaction handlers to the four TreeDataGrids; the node tree gets its
    /// source from CreateTreeSource, and the other three are flat sources bound to their row
    /// collections.
    /// </summary>
    private void InitGrids()
    {
        // Nodes — TreeDataGrid with HierarchicalExpanderColumn (lazy browse on expand)
        _treeGrid.Source = CreateTreeSource();
        // A double-tap subscribes only variables (Class 2) or nodes already browsed with no
        // children; it relies on _selected, which the selection handler has already updated.
        _treeGrid.DoubleTapped += (_, _) =>
        {
            var n = _selected;
            if (n == null || _client == null) return;
            if (n.Class != 2 && !(n.Loaded && n.Children.Count == 0)) return;
            if (_subRows.Any(r => r.Node.Equals(n.Id)))
            {
                SetStatus(Lang.T("该节点已在订阅列表", "Node is already in the subscription list"));
                return;
            }
            AddSubscription();
        };
        // A tap on a variable loads its history only when it is not already the history target, so
        // repeated taps on the same node do not re-read it.
        _treeGrid.Tapped += (_, _) =>
        {
            var n = _selected;
            if (_client != null && n != null && n.Class == 2 &&
                (_histTarget == null || _histTarget.Value.Node != n.Id))
                LoadHistoryFor(n.Id, n.Name);
        };

        // Attributes — Attribute / Value / DataType
        _attrSource = new FlatTreeDataGridSource<AttrRow>(_attrRows)
        {
            Columns =
            {
                new TextColumn<AttrRow, string>(Lang.T("属性", "Attribute"), r => r.Name, width: new GridLength(SharedWidth)),
                new TextColumn<AttrRow, string>(Lang.T("值", "Value"), r => r.Value, width: new GridLength(2.5, GridUnitType.Star)),
                new TextColumn<AttrRow, string>(Lang.T("数据类型", "DataType"), r => r.DType, width: new GridLength(1.0, GridUnitType.Star)),
            }
        };
        _attrGrid.Source = _attrSource;

        // Subscriptions — DisplayName / Value / Confidence / Timestamp
        _subSource = new FlatTreeDataGridSource<SubRow>(_subRows)
        {
            Columns =
            {
                new TextColumn<SubRow, string>(Lang.T("显示名称", "DisplayName"), r => r.Name, width: new GridLength(2.0, GridUnitType.Star)),
                new TextColumn<SubRow, string>(Lang.T("值", "Value"), r => r.Value, width: new GridLength(2.0, GridUnitType.Star)),
                new TextColumn<SubRow, string>(Lang.T("可信度", "Confidence"), r => r.Status, width: new GridLength(1.2, GridUnitType.Star)),
                new TextColumn<SubRow, string>(Lang.T("时间戳", "Timestamp"), r => r.Time, width: new GridLength(3.0, GridUnitType.Star)),
            }
        };
        // A new selection in the subscription grid updates the Unsubscribe button and always
        // reloads history for the chosen row's node.
        var subSel = (ITreeSelectionModel)_subSource.Selection!;
        subSel.SelectionChanged += (_, _) =>
        {
            _subSelected = subSel.SelectedItem as SubRow;
            RefreshActions();
            if (_subSelected != null && _client != null)
                LoadHistoryFor(_subSelected.Node, _subSelected.Name);
        };
        // Tapping an already selected row raises no selection change, so this handler switches
        // history back to it after another node became the target.
        _subGrid.Tapped += (_, _) =>
        {
            var s = _subSelected;
            if (_client != null && s != null &&
                (_histTarget == null || _histTarget.Value.Node != s.Node))
                LoadHistoryFor(s.Node, s.Name);
        };
        _subGrid.Source = _subSource;

        // History — DisplayName / Value / Confidence / Timestamp
        _histGrid.Source = new FlatTreeDataGridSource<UaDataValueRow>(_histRows)
        {
            Columns =
            {
                new TextColumn<UaDataValueRow, string>(Lang.T("显示名称", "DisplayName"), r => r.Name, width: new GridLength(2.0, GridUnitType.Star)),
                new TextColumn<UaDataValueRow, string>(Lang.T("值", "Value"), r => r.Value, width: new GridLength(2.0, GridUnitType.Star)),
                new TextColumn<UaDataValueRow, string>(Lang.T("可信度", "Confidence"), r => r.Status, width: new GridLength(1.2, GridUnitType.Star)),
                new TextColumn<UaDataValueRow, string>(Lang.T("时间戳", "Timestamp"), r => r.Time, width: new GridLength(3.0, GridUnitType.Star)),
            }
        };
    }

    /// <summary>
    /// Adds a bound DataGrid text column whose header is a styled HeaderCell.
    /// </summary>
    private static void AddColumn(DataGrid g, string header, string path, DataGridLength width)
    {
        g.Columns.Add(new DataGridTextColumn
        {
            Header = HeaderCell(header),
            Binding = new Avalonia.Data.Binding(path, Avalonia.Data.BindingMode.Default),
            Width = width,
        });
    }

    /// <summary>
    /// Header cell with a white background and a right-hand grid line, so adjacent headers look
    /// separated.
    /// </summary>
    private static Control HeaderCell(string text)
    {
        var b = new Border { Background = CellWhite, BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 1, 0), MinHeight = 30, Padding = new Thickness(0) };
        b.Child = new TextBlock { Text = text, Foreground = CiHeaderText, FontSize = 12.0, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return b;
    }

    /// <summary>
    /// Two stacked rows: the always-visible connection bar and the options panel, which stays
    /// hidden until the options toggle is checked.
    /// </summary>
    private Control BuildToolBar()
    {
        var connBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(10, 8, 10, 4) };
        connBar.Children.Add(new TextBlock { Text = Lang.T("连接设置", "Connection"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        connBar.Children.Add(_urlBox);
        connBar.Children.Add(_optToggle);
        connBar.Children.Add(_connBtn);
        connBar.Children.Add(_autoReconnect);
        connBar.Children.Add(_statusText);
        connBar.Children.Add(_langBtn);
        DockPanel.SetDock(connBar, Dock.Top);

        // Replaces the placeholder that the constructor assigned to _optPanel.
        _optPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            IsVisible = false,
            Margin = new Thickness(10, 0, 10, 6)
        };
        _optPanel.Children.Add(Centered(new TextBlock { Text = Lang.T("安全策略", "Security") }));
        _optPanel.Children.Add(_security);
        _optPanel.Children.Add(Centered(new TextBlock { Text = Lang.T("用户", "User") }));
        _optPanel.Children.Add(_user);
        _optPanel.Children.Add(Centered(new TextBlock { Text = Lang.T("口令", "Password") }));
        _optPanel.Children.Add(_pass);
        _optPanel.Children.Add(Centered(new TextBlock { Text = Lang.T("（用户名口令=服务器启用账号身份时填写）", "(fill user/password only when the server enables username identity)"), Foreground = CiMuted }));

        var tools = new StackPanel();
        tools.Children.Add(connBar);
        tools.Children.Add(_optPanel);
        DockPanel.SetDock(tools, Dock.Top);
        return tools;
    }

    /// <summary>
    /// Left column holds the node tree and right column holds attributes over subscriptions; the
    /// 47/53 star split has minimum widths and a draggable splitter column between them.
    /// </summary>
    private Grid BuildCenter()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(47.0, GridUnitType.Star)) { MinWidth = 260 });
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(53.0, GridUnitType.Star)) { MinWidth = 360 });

        var left = new Grid { Margin = new Thickness(6, 0, 0, 0) };
        left.RowDefinitions.Add(new RowDefinition(new GridLength(1.0, GridUnitType.Star)));
        var treeBorder = Bordered(_treeGrid);
        Grid.SetRow(treeBorder, 0);
        left.Children.Add(treeBorder);
        Grid.SetColumn(left, 0);

        var splitter = new GridSplitter { Width = 5, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);

        var right = new Grid { Margin = new Thickness(6, 0, 6, 0) };
        right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        right.RowDefinitions.Add(new RowDefinition(new GridLength(.618, GridUnitType.Star)) { MinHeight = 140 });
        right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(.382, GridUnitType.Star), MinHeight = 140 });

        var attrTools = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var refreshBtn = new Button { Content = "⟳", Width = 36, FontSize = 15.0, HorizontalAlignment = HorizontalAlignment.Right };
        ToolTip.SetTip(refreshBtn, Lang.T("刷新（强制重读属性）", "Refresh (reload attributes)"));
        // Calls LoadAttributes directly instead of SelectNode, so it bypasses AttrCache, reads
        // every attribute again and replaces the cache.
        refreshBtn.Click += (_, _) => { if (_selected is not null) LoadAttributes(_selected); };
        DockPanel.SetDock(refreshBtn, Dock.Right);
        attrTools.Children.Add(refreshBtn);
        attrTools.Children.Add(new TextBlock { Text = Lang.T("属性", "Attributes"), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetRow(attrTools, 0);
        right.Children.Add(attrTools);

        var attrBorder = Bordered(_attrGrid);
        Grid.SetRow(attrBorder, 1);
        right.Children.Add(attrBorder);

        var writeBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 6, 0, 8) };
        var reloadBtn = new Button { Content = Lang.T("重读", "Reload") };
        reloadBtn.Click += (_, _) => { if (_selected is not null) LoadAttributes(_selected); };
        var writeBtn = new Button { Content = Lang.T("写入", "Write") };
        writeBtn.Click += (_, _) => WriteSelectedValue();
        // Enablement of these two buttons is maintained by RefreshActions, which is why they are
        // kept in fields.
        _subAddBtn = new Button { Content = Lang.T("订阅所选", "Subscribe") };
        _subAddBtn.Click += (_, _) => AddSubscription();
        _subRmBtn = new Button { Content = Lang.T("解除订阅", "Unsubscribe"), MinWidth = 72 };
        _subRmBtn.Click += (_, _) => RemoveSelectedSubscription();
        writeBar.Children.Add(reloadBtn);
        writeBar.Children.Add(_writeBox);
        writeBar.Children.Add(writeBtn);
        writeBar.Children.Add(_subAddBtn);
        writeBar.Children.Add(_subRmBtn);
        DockPanel.SetDock(writeBar, Dock.Bottom);

        var subTitle = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        subTitle.Children.Add(new TextBlock { Text = Lang.T("订阅", "Subscriptions"), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(subTitle, Dock.Top);

        var subBorder = Bordered(_subGrid);
        var subPanel = new DockPanel();
        subPanel.Children.Add(subTitle);
        // The writeBar docks to the bottom and the grid, added last, fills the space between the
        // title and the bar.
        subPanel.Children.Add(writeBar);
        subPanel.Children.Add(subBorder);
        Grid.SetRow(subPanel, 3);
        right.Children.Add(subPanel);

        // Splitter between the attribute grid and the subscription panel.
        var subSplit = new GridSplitter { Height = 6, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows, Cursor = new Cursor(StandardCursorType.SizeNorthSouth), Background = Brushes.Transparent };
        Grid.SetRow(subSplit, 2);
        right.Children.Add(subSplit);

        Grid.SetColumn(right, 2);

        grid.Children.Add(left);
        grid.Children.Add(splitter);
        grid.Children.Add(right);
        return grid;
    }

    private static ColumnDefinition Col(double width) => new ColumnDefinition(new GridLength(width));

    /// <summary>
    /// Bottom area with Console, Events and History tabs; the history toolbar shows the current
    /// target in _histNode and reads the look-back hours from _histHours.
    /// </summary>
    private TabControl BuildBottomTabs()
    {
        // History — DisplayName / Value / Confidence / Timestamp
        var histDock = new DockPanel { LastChildFill = true };
        var histTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4) };
        var histReadBtn = new Button { Content = Lang.T("读取历史", "Read History") };
        histReadBtn.Click += (_, _) => LoadHistory();
        // Clear and Export stay disabled until a history read returns at least one point.
        _histClearBtn = new Button { Content = Lang.T("清空", "Clear"), IsEnabled = false };
        // Only the rows are cleared; _histTarget is kept, so the next Read History reads the same
        // node again.
        _histClearBtn.Click += (_, _) => { _histRows.Clear(); SetStatus(Lang.T("历史表已清空", "History cleared")); };
        _histExportBtn = new Button { Content = Lang.T("导出CSV", "Export CSV"), IsEnabled = false };
        _histExportBtn.Click += async (_, _) => await ExportHistoryCsvAsync();
        histTools.Children.Add(_histNode);
        histTools.Children.Add(Centered(new TextBlock { Text = Lang.T("回溯", "Last") }));
        histTools.Children.Add(_histHours);
        histTools.Children.Add(Centered(new TextBlock { Text = Lang.T("小时", "h") }));
        histTools.Children.Add(histReadBtn);
        histTools.Children.Add(_histClearBtn);
        histTools.Children.Add(_histExportBtn);
        DockPanel.SetDock(histTools, Dock.Top);
        histDock.Children.Add(histTools);
        histDock.Children.Add(Bordered(_histGrid));

        // Events
        var eventDock = new DockPanel { LastChildFill = true };
        var eventTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4) };
        var checkEvents = new Button { Content = Lang.T("查看 EventNotifier（选中节点）", "Check EventNotifier (selected node)") };
        checkEvents.Click += (_, _) => CheckEventNotifier();
        eventTools.Children.Add(checkEvents);
        eventTools.Children.Add(new TextBlock { Text = Lang.T("说明：v1 服务器事件发布未启用（EventNotifier 可读、暂无事件产生），本页签预留事件流。", "Note: v1 server does not publish events (EventNotifier readable, none generated yet); this tab is reserved for the event stream."), Foreground = CiMuted, FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(eventTools, Dock.Top);
        eventDock.Children.Add(eventTools);
        eventDock.Children.Add(Bordered(_eventLog));

        var tabs = new TabControl();
        tabs.Items.Add(new TabItem { Header = Lang.T("控制台", "Console"), Content = Bordered(_console) });
        tabs.Items.Add(new TabItem { Header = Lang.T("事件", "Events"), Content = eventDock });
        tabs.Items.Add(new TabItem { Header = Lang.T("历史", "History"), Content = histDock });
        // Scroll the console to the latest line when switching tabs.
        tabs.SelectionChanged += (_, _) =>
        {
            // Posted at Loaded priority so the scroll runs after the newly shown tab has been laid
            // out.
            if (_console.Items.Count > 0)
                Dispatcher.UIThread.Post(() => _console.ScrollIntoView(_console.Items.Count - 1), DispatcherPriority.Loaded);
        };
        return tabs;
    }

    private static Control Centered(Control c)
    {
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    /// <summary>
    /// Creates an opaque solid brush from RGB components; used for the static page, header and
    /// grid-line colors.
    /// </summary>
    private static IBrush Frozen(byte r, byte g, byte b)
    {
        var sb = new SolidColorBrush(Color.FromRgb(r, g, b));
        sb.Opacity = 1;
        return sb;
    }

    /// <summary>
    /// Wraps a control in a white panel with a one-pixel grid-line border.
    /// </summary>
    private static Border Bordered(Control c)
    {
        return new Border { Child = c, Background = CellWhite, BorderBrush = GridLine, BorderThickness = new Thickness(1) };
    }

    // ── Connection ──────────────────────────────────────────────────────────
    private async Task ConnectAsync()
    {
        // Returns at once while connected or while a connect is running, which makes the Enter-key
        // and demo callers harmless.
        if (_client is not null || _connecting)
            return;

        // Bumping the generation stops any pending auto-reconnect loop, so it cannot install its
        // client over this one.
        _reconnectGen++;
        _reconnecting = false;
        _connecting = true;
        _connBtn.IsEnabled = false;
        SetStatus(Lang.T("连接中…", "Connecting…"));
        var url = CurrentUrl();
        var options = CurrentOptions();
        UaClient? client = null;
        try
        {
            // A malformed URL throws from the constructor, which takes the same failure path.
            client = new UaClient(url, options);
            // Connect, session creation and activation block, so they run on the thread pool; the
            // await resumes on the UI thread before any field is touched.
            await Task.Run(() =>
            {
                client.Connect();
                client.CreateSession("selvirio-explorer");
                client.Activate();
            });
        }
        catch (Exception ex)
        {
            // A failed client is disposed and never stored; the flags are reset so the user can
            // try again.
            try { client?.Dispose(); } catch { }
            SetStatus(Lang.T("连接失败", "Connect failed"));
            Log("WARNING", Lang.Zh ? $"连接失败 {url}：{ex.Message}" : $"Connect failed: {url} - {ex.Message}");
            _connBtn.IsEnabled = true;
            _connecting = false;
            return;
        }

        _client = client;
        _connecting = false;
        Title = $"Selvirio UA Explorer — {url}";
        SetStatus(Lang.T("已连接（", "Connected (") + options.Security + ")");
        Log("INFO", $"Connecting to {url} with parameters: {options.Security}, {(string.IsNullOrEmpty(options.Username) ? "None" : options.Username)} ✓");

        // Rebuilds the tree around a fresh root, and setting its IsExpanded starts the first
        // browse.
        _treeRoots.Clear();
        ResetTreeRoot();
        RefreshActions();
        // Started after _client is set, because each timer tick reads _client.
        StartKeepAlive();
    }

    // Hand the live session over to a freshly-built window when the UI language toggles.
    // Reconnect + resubscribe on the new window — same client path as auto-reconnect.
    internal void RestoreSession(SessionHandoff ho)
    {
        _urlBox.Text = ho.Url;
        _security.SelectedItem = ho.Opt.Security;
        _user.Text = ho.Opt.Username;
        _pass.Text = ho.Opt.Password;
        foreach (var (node, name) in ho.Subs)
        {
            var s = new SubRow { Handle = _nextHandle++, Node = node, Name = name, Value = "…", Status = "…" };
            _subRows.Add(s);
            _subItems.Add((node, s.Handle));
        }
        _ = RestoreConnectAsync();
    }

    /// <summary>
    /// If the connect fails, the restored rows stay in the list showing their placeholders until
    /// a connect by the Connect button or Enter, which also comes through here, subscribes them.
    /// </summary>
    private async Task RestoreConnectAsync()
    {
        await ConnectAsync();
        if (_client is null || _subItems.Count == 0) return;
        Resubscribe();
        // seed row values
        foreach (var r in _subRows.ToList()) ReadInitialValue(r);
    }

    // Temporary demo: SELVIRIO_UA_DEMO=node1,node2 auto-connects, expands, subscribes (screenshots).
    internal void StartDemo()
    {
        var spec = Environment.GetEnvironmentVariable("SELVIRIO_UA_DEMO");
        if (string.IsNullOrWhiteSpace(spec)) return;
        var want = spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NodeId.Parse).ToArray();
        if (want.Length == 0) return;
        _ = DemoFlowAsync(want);
    }

    /// <summary>
    /// Polls the condition every 200 ms up to the given number of tries (60 tries is about 12 s)
    /// and returns silently whether or not it became true.
    /// </summary>
    private static async Task WaitAsync(Func<bool> cond, int tries = 60)
    {
        for (var i = 0; i < tries && !cond(); i++) await Task.Delay(200);
    }

    /// <summary>
    /// QueueLoad sets Loaded immediately, so the wait also requires the "…" placeholder to be gone,
    /// which shows that the browse result has been applied; 40 tries is about 8 s.
    /// </summary>
    private async Task ExpandAsync(NodeTag tag)
    {
        QueueLoad(tag);
        await WaitAsync(() => tag.Loaded && !tag.Children.Any(c => c.Name == "…"), 40);
    }

    /// <summary>
    /// Walks Root, then Objects, then the rtdb folder (or Objects if there is none); it expands the
    /// device folders named by the wanted ids and then selects and subscribes each id found among
    /// their children.
    /// </summary>
    private async Task DemoFlowAsync(NodeId[] want)
    {
        await ConnectAsync();
        if (_client is null) return;
        await WaitAsync(() => _treeRoots.Count > 0);
        if (_treeRoots.Count == 0) return;
        var root = _treeRoots[0];
        await ExpandAsync(root);
        var objects = root.Children.FirstOrDefault(c => c.Name == "Objects");
        if (objects is null) return;
        await ExpandAsync(objects);
        // Device folder names are the part of each string id before the first dot, so
        // "pump1.speed" gives "pump1"; ids without a dot, or with the dot first, give an empty
        // string and are dropped.
        var devs = want.Select(id => id.Text ?? "").Select(x =>
        {
            var i = x.IndexOf('.');
            return i > 0 ? x[..i] : "";
        }).Where(s => s.Length > 0).Distinct().ToArray();
        // Falls back to Objects itself when no child has that id, so the searches below still run.
        var rtdb = objects.Children.FirstOrDefault(c => c.Id == NodeId.Str(1, "rtdb")) ?? objects;
        Log("INFO", $"DEMO: rtdb={rtdb.Name} children={rtdb.Children.Count}");
        await ExpandAsync(rtdb);
        Log("INFO", "DEMO: rtdb expanded → " + string.Join("|", rtdb.Children.Select(c => c.Name)));
        foreach (var f in rtdb.Children.Where(f => devs.Contains(f.Name)).ToList())
            await ExpandAsync(f);
        NodeTag? last = null;
        foreach (var id in want)
        {
            var hit = rtdb.Children.SelectMany(f => f.Children).FirstOrDefault(c => c.Id == id);
            if (hit != null) { SelectNode(hit); AddSubscription(); last = hit; }
        }
        if (last != null) SelectNode(last);
    }

    /// <summary>
    /// Bumps the generation first, so a retry loop still sleeping or connecting cannot install its
    /// client after this point.
    /// </summary>
    private void Disconnect()
    {
        var wasReconnecting = _reconnecting;
        _reconnectGen++;         // stops any in-flight retry loop / late retry success
        _reconnecting = false;
        // Unlike auto-reconnect, a manual disconnect (one that cancels the retries too) drops the
        // subscription list, so the next connect starts with no monitored items.
        _subItems.Clear();
        _subRows.Clear();
        _subSelected = null;
        _nextHandle = 1;

        // During an auto-reconnect the client and subscription were already disposed in
        // HandleLinkLost, so only the status and buttons need updating.
        if (_client is null)
        {
            if (wasReconnecting)
            {
                SetStatus(Lang.T("未连接", "Disconnected"));
                Log("INFO", Lang.T("已断开（自动重连已取消）", "Disconnected (auto-reconnect cancelled)"));
                RefreshActions();
            }
            return;
        }
        // The keep-alive timer stops before the client is disposed, so no tick can reach a dead
        // client; the subscription is disposed before its client.
        StopKeepAlive();
        try { _sub?.Dispose(); } catch { }
        _sub = null;
        try { _client.Dispose(); } catch { }
        _client = null;
        _treeRoots.Clear();
        _attrRows.Clear();
        _selected = null;
        SetStatus(Lang.T("未连接", "Disconnected"));
        Log("INFO", Lang.T("已断开连接", "Disconnected"));
        RefreshActions();
    }

    /// <summary>
    /// Connection inputs are editable only while disconnected; the button reads "Disconnect" during
    /// retries as well, and Subscribe needs both a client and a selected node.
    /// </summary>
    private void RefreshActions()
    {
        var connected = _client is not null;
        _urlBox.IsEnabled = !connected;
        _security.IsEnabled = !connected;
        _user.IsEnabled = !connected;
        _pass.IsEnabled = !connected;
        _connBtn.Content = connected || _reconnecting ? Lang.T("断开", "Disconnect") : Lang.T("连接", "Connect");
        _connBtn.IsEnabled = !_connecting;
        if (_subAddBtn is not null) _subAddBtn.IsEnabled = connected && _selected is not null;
        if (_subRmBtn is not null) _subRmBtn.IsEnabled = _subSelected is not null;
    }

    private void SetStatus(string text)
    {
        _statusText.Text = text;
    }

    /// <summary>
    /// The timer ticks on the UI thread every 15 s, and each tick sends one keep-alive from the
    /// thread pool.
    /// </summary>
    private void StartKeepAlive()
    {
        StopKeepAlive();
        _keepAliveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(KeepAliveIntervalSec) };
        _keepAliveTimer.Tick += (_, _) =>
        {
            var client = _client;
            if (client is null || _keepAliveInFlight) return;
            _keepAliveInFlight = true;
            _ = Task.Run(() =>
            {
                try
                {
                    client.SendKeepAlive();
                    // The flag is cleared on the UI thread so that only the UI thread ever writes
                    // it.
                    Dispatcher.UIThread.Post(() => _keepAliveInFlight = false);
                }
                catch (Exception ex)
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        _keepAliveInFlight = false;
                        // A failure from a client that has since been replaced or disconnected is
                        // ignored, so a manual disconnect cannot trigger a reconnect.
                        if (!ReferenceEquals(_client, client)) return;
                        HandleLinkLost(ex.Message);
                    });
                }
            });
        };
        _keepAliveTimer.Start();
    }

    private void StopKeepAlive()
    {
        _keepAliveTimer?.Stop();
        _keepAliveTimer = null;
    }

    private string CurrentUrl() => (_urlBox.Text ?? string.Empty).Trim();

    /// <summary>
    /// Builds client options from the option controls; with nothing selected the security mode is
    /// "None", and empty boxes give empty strings rather than null.
    /// </summary>
    private UaClientOptions CurrentOptions()
    {
        return new UaClientOptions
        {
            Security = _security.SelectedItem as string ?? "None",
            Username = _user.Text ?? string.Empty,
            Password = _pass.Text ?? string.Empty,
        };
    }

    /// <summary>
    /// Replaces the tree with a single Root node (numeric id 84 in namespace 0). ExpandRequested is
    /// set in the initializer before IsExpanded becomes true, so the setter's callback reaches
    /// QueueLoad and starts the first browse.
    /// </summary>
    private void ResetTreeRoot()
    {
        _treeRoots.Clear();
        var root = new NodeTag
        {
            Id = NodeId.Num(0, 84),
            Name = Lang.T("Root（服务器地址空间）", "Root (Server AddressSpace)"),
            BrowseName = "0:Root",
            Class = 1, // Object
            ExpandRequested = QueueLoad,
        };
        _treeRoots.Add(root);
        root.IsExpanded = true;
    }

    // Unexpected link loss (keep-alive fail): auto-reconnect client + resubscribe, opt-in via checkbox.
    private void HandleLinkLost(string reason)
    {
        if (_client is null || _reconnecting) return;
        if (_autoReconnect.IsChecked != true)
        {
            Log("WARNING", Lang.T("会话保活失败（连接已断开）：", "Keep-alive failed (connection closed): ") + reason);
            Disconnect();
            return;
        }
        var lost = _client;
        // URL and options are read from the boxes, which stay disabled while connected, so they
        // still describe the lost session.
        var url = CurrentUrl();
        var options = CurrentOptions();
        var gen = ++_reconnectGen;
        _reconnecting = true;
        StopKeepAlive();
        try { _sub?.Dispose(); } catch { }
        _sub = null;   // subscription belonged to the dead client
        try { lost.Dispose(); } catch { }
        _client = null;
        RefreshActions();
        SetStatus(Lang.T("重连中…", "Reconnecting…"));
        Log("WARNING", Lang.Zh ? $"连接断开（{reason}），自动重连中…（取消勾选「自动重连」或点「断开」放弃）" : $"Connection lost ({reason}), auto-reconnecting… (uncheck Auto-reconnect or click Disconnect to give up)");
        _ = Task.Run(() =>
        {
            // Delays run 2, 4, 8, 16, 30, 30 … seconds; each retry checks the generation after
            // sleeping, so Disconnect or a manual connect ends the loop.
            var wait = 2000;
            while (true)
            {
                Thread.Sleep(wait);
                if (gen != _reconnectGen) return;
                var next = new UaClient(url, options);
                try
                {
                    next.Connect();
                    next.CreateSession("selvirio-explorer");
                    next.Activate();
                }
                catch (Exception ex)
                {
                    try { next.Dispose(); } catch { }
                    wait = Math.Min(wait * 2, 30000);
                    Dispatcher.UIThread.Post(() => { if (gen == _reconnectGen) SetStatus(Lang.T("重连中…（", "Retrying… (") + ex.Message + ")"); });
                    continue;
                }
                Dispatcher.UIThread.Post(() =>
                {
                    // If the generation changed while the success was queued, the new client is
                    // unwanted and is disposed here.
                    if (gen != _reconnectGen) { next.Dispose(); return; }
                    _reconnecting = false;
                    _client = next;
                    Title = $"Selvirio UA Explorer — {url}";
                    SetStatus(Lang.T("已重连（", "Reconnected (") + options.Security + ")");
                    Log("INFO", Lang.T("自动重连成功", "Auto-reconnect succeeded"));
                    // Old tree nodes are discarded and browsing starts again from a fresh Root
                    // under the new client.
                    ResetTreeRoot();
                    Resubscribe();
                    RefreshActions();
                    StartKeepAlive();
                });
                return;
            }
        });
    }

    /// <summary>
    /// Callable from any thread. The optional file copy goes to the path in UAEXP_LOG, and write
    /// errors are swallowed; the console update is posted to the UI thread.
    /// </summary>
    private void Log(string level, string msg)
    {
        var dump = Environment.GetEnvironmentVariable("UAEXP_LOG");
        if (dump is not null)
        {
            try { System.IO.File.AppendAllText(dump, DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " - " + msg + Environment.NewLine); } catch { }
        }
        Dispatcher.UIThread.Post(() =>
        {
            _console.Items.Add($"{DateTime.Now:HH:mm:ss.fff}  {level} - {msg}");
            _console.SelectedIndex = _console.Items.Count - 1;
            _console.ScrollIntoView(_console.Items.Count - 1);
            // A second scroll at Loaded priority runs after the new item has been laid out; the
            // first scroll alone can stop short of the last line.
            Dispatcher.UIThread.Post(() => _console.ScrollIntoView(_console.Items.Count - 1), DispatcherPriority.Loaded);
        });
    }

    /// <summary>
    /// Builds a fresh hierarchical source over _treeRoots whose expander column binds Children,
    /// HasChildren and IsExpanded, so expanded state survives each rebuild in Reflatten.
    /// </summary>
    private HierarchicalTreeDataGridSource<NodeTag> CreateTreeSource()
    {
        var src = new HierarchicalTreeDataGridSource<NodeTag>(_treeRoots)
        {
            Columns =
            {
                new HierarchicalExpanderColumn<NodeTag>(
                    new TextColumn<NodeTag, string>(Lang.T("显示名称", "DisplayName"), n => n.Name, width: new GridLength(1.0, GridUnitType.Star)),
                    n => n.Children,
                    n => n.HasChildren,
                    n => n.IsExpanded),
                new TextColumn<NodeTag, string>(Lang.T("浏览名称", "BrowseName"), n => n.BrowseName, width: new GridLength(TreeColBrowse)),
                new TextColumn<NodeTag, string>(Lang.T("节点 ID", "NodeId"), n => n.NodeIdText, width: new GridLength(1.3, GridUnitType.Star)),
            }
        };
        // Expanding a row from the grid starts its browse; QueueLoad returns at once for nodes
        // already loaded.
        src.RowExpanding += (_, e) =>
        {
            if (e.Row.Model is NodeTag tag)
                QueueLoad(tag);
        };
        src.Selection = new TreeDataGridRowSelectionModel<NodeTag>(src) { SingleSelect = true };
        // On a user selection, shows the node and starts its browse; a node with children is
        // expanded and the grid rebuilt, because in-place changes do not add rows.
        src.RowSelection!.SelectionChanged += (_, _) =>
        {
            if (_reflattening) return; // no feedback loop from our own Reflatten-on-select
            var tag = src.RowSelection.SelectedItem;
            if (tag is null) return;
            SelectNode(tag);
            QueueLoad(tag);
            if (tag.HasChildren && !tag.IsExpanded)
            {
                // This setter also invokes ExpandRequested, which is harmless because QueueLoad
                // above has already marked the node Loaded.
                tag.IsExpanded = true;
                Reflatten();
            }
        };
        return src;
    }

    // After a rebuild the grid has no selection; re-select the row's path explicitly.
    private void SelectRowInTree(NodeTag tag)
    {
        var path = new List<int>();
        for (var c = tag; c is not null; c = c.Parent)
        {
            var i = c.Parent is null ? _treeRoots.IndexOf(c) : c.Parent.Children.IndexOf(c);
            if (i < 0) return;
            path.Insert(0, i);
        }
        // Selecting raises the selection handler, which returns early for the node already shown
        // and does not browse again.
        _treeSource?.RowSelection?.Select(new IndexPath(path.ToArray()));
    }

    // TreeDataGrid renders flattened rows; mutating Children/expanded in place does not refresh rows.
    private void Reflatten()
    {
        if (_reflattening) return;
        _reflattening = true;
        try
        {
            _treeSource = CreateTreeSource();
            _treeGrid.Source = _treeSource;
            // A fresh column list learns the viewport width only when the viewport changes, so its
            // star columns would collapse; it is handed the current width here.
            _treeSource.Columns.ViewportChanged(new Rect(_treeGrid.Scroll?.Viewport ?? default));
        }
        finally
        {
            _reflattening = false;
        }
    }

    /// <summary>
    /// Marks the node Loaded before browsing, so repeated expand and select events start only one
    /// browse per node.
    /// </summary>
    private void QueueLoad(NodeTag tag)
    {
        if (tag.Loaded)
            return;
        tag.Loaded = true;
        var client = _client;
        if (client is null)
            return;
        // A "…" child makes the expander visible while the browse runs; it is removed when the
        // result or the failure arrives.
        if (tag.Children.Count == 0)
            tag.Children.Add(new NodeTag { Id = tag.Id, Name = "…", BrowseName = "…", Class = 6 }); // placeholder so expander appears

        _ = Task.Run(() =>
        {
            try
            {
                var refs = client.Browse(tag.Id);
                Dispatcher.UIThread.Post(() =>
                {
                    // The placeholder is removed first; if the client changed meanwhile, Loaded is
                    // reset so a later expand browses again.
                    tag.Children.Clear();
                    if (!ReferenceEquals(_client, client))
                    {
                        tag.Loaded = false;
                        return;
                    }
                    var rows = refs.Where(r => !r.ReferenceType.Equals(HasTypeDefinitionRef)).ToList();
                    foreach (var r in rows)
                    {
                        var child = new NodeTag
                        {
                            Id = r.Target.Node,
                            Name = string.IsNullOrEmpty(r.DisplayName) ? r.BrowseName : r.DisplayName,
                            BrowseName = $"{r.BrowseNameNs}:{r.BrowseName}",
                            Class = r.NodeClass,
                            ExpandRequested = QueueLoad,
                            Parent = tag,
                        };
                        // Variables and methods (Class 2 and 3) are treated as leaves: no expander
                        // and no browse. Every other child gets a placeholder and HasChildren so it
                        // shows an expander before it is browsed.
                        if (child.Class != 2 && child.Class != 3 && !child.Loaded)
                        {
                            child.Children.Add(new NodeTag { Id = child.Id, Name = "…", BrowseName = "…", Class = 6 });
                            child.HasChildren = true;
                        }
                        else { child.HasChildren = false; child.Loaded = true; }
                        tag.Children.Add(child);
                    }
                    // A browse returning nothing turns the node into a leaf, and its expander
                    // disappears once the grid is rebuilt.
                    tag.HasChildren = tag.Children.Count > 0;
                    if (tag.Children.Count > 0)
                    {
                        tag.IsExpanded = true;
                        Reflatten();
                    }
                    else
                    {
                        // leaf: sync the selection explicitly, then rebuild and re-select the row.
                        SelectNode(tag);
                        // The rebuild drops the grid selection, so the leaf row is selected again
                        // after it.
                        Reflatten();
                        SelectRowInTree(tag);
                    }
                    Log("INFO", "Browse " + tag.Name + " → " + tag.Children.Count + Lang.T(" 子节点", " children"));
                });
            }
            catch (Exception ex)
            {
                // On failure, Loaded is reset and the placeholder removed, so expanding or
                // selecting the node again retries the browse.
                Dispatcher.UIThread.Post(() =>
                {
                    tag.Loaded = false;
                    tag.Children.Clear();
                    Log("WARNING", "Browse " + tag.Id + Lang.T(" 失败：", " failed: ") + ex.Message);
                });
            }
        });
    }

    /// <summary>
    /// Re-selecting the node already shown does nothing. Otherwise attributes come from AttrCache
    /// when present and are read from the server only on the first visit.
    /// </summary>
    private void SelectNode(NodeTag tag)
    {
        if (ReferenceEquals(tag, _selected) && _attrRows.Count > 0)
            return;
        _selected = tag;
        RefreshActions();
        // For variables the history pane switches to the selected node.
        if (tag.Class == 2 && _client is not null)
            LoadHistoryFor(tag.Id, tag.Name);
        // Reuse the rows already read for this node.
        var cache = tag.AttrCache;
        if (cache is not null)
        {
            _attrRows.Clear();
            foreach (var r in cache)
                _attrRows.Add(r);
            _attrValueRow = cache.FirstOrDefault(r => r.Name == "Value");
            return;
        }
        LoadAttributes(tag);
    }

    /// <summary>
    /// Adds a row with "…" for each listed attribute right away, then starts one Read per attribute
    /// on the thread pool and fills each row as its result arrives.
    /// </summary>
    private void LoadAttributes(NodeTag tag)
    {
        var client = _client;
        _attrRows.Clear();
        _attrValueRow = null;
        if (client is null)
            return;

        // (name, attrId, dataTypeHint) — DataType shown by name, not raw string. 81/82 are no
        // attribute ids: those rows show the source and server timestamps of the Value read.
        var init = new (string Name, uint Attr, string? DataType)[]
        {
            ("NodeClass", UaSv.AttrNodeClass, "Int32"),
            ("NodeId", 0u, "NodeId"),
            ("BrowseName", UaSv.AttrBrowseName, "QualifiedName"),
            ("DisplayName", UaSv.AttrDisplayName, "LocalizedText"),
            ("Description", UaSv.AttrDescription, "LocalizedText"),
            ("DataType", UaSv.AttrDataType, "NodeId"),
            ("Value", UaSv.AttrValue, null),
            ("AccessLevel", UaSv.AttrAccessLevel, "Byte"),
            ("UserAccessLevel", UaSv.AttrUserAccessLevel, "Byte"),
            ("WriteMask", UaSv.AttrWriteMask, "UInt32"),
            ("UserWriteMask", UaSv.AttrUserWriteMask, "UInt32"),
            ("EventNotifier", UaSv.AttrEventNotifier, "Byte"),
            ("SourceTimestamp", 81u, "DateTime"),
            ("ServerTimestamp", 82u, "DateTime"),
        };

        for (var i = 0; i < init.Length; i++)
        {
            var (name, attr, hint) = init[i];
            var row = new AttrRow { Name = name, Value = "…", DType = hint ?? "-" };
            _attrRows.Add(row);
            if (name == "Value")
                _attrValueRow = row;
            // Attribute id 0 in this table is the NodeId row, which is filled from the tag without
            // a server read.
            if (attr == 0u)
            {
                row.Value = tag.Id.ToString();
                continue;
            }
            // Only variables have a readable value, so for other node classes the Value row shows
            // a note instead of a read.
            if (tag.Class != 2 && attr == UaSv.AttrValue)
            {
                row.Value = Lang.T("（非变量节点）", "(not a variable)");
                continue;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    var dv = client.ReadDataValue(tag.Id, attr is 81u or 82u ? UaSv.AttrValue : attr);
                    var (status, value) = (dv.Status, attr switch
                    {
                        81u => new UaVariant(dv.SourceTimestamp),
                        82u => new UaVariant(dv.ServerTimestamp),
                        _ => dv.Value,
                    });
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Results are applied while the row is still in this node's cache, even
                        // if another node is selected meanwhile, because a later visit shows the
                        // cached rows without a re-read.
                        if (tag.AttrCache?.Contains(row) != true)
                            return;
                        if (!status.IsGood)
                        {
                            row.Value = "—";
                            row.DType = "-";
                            return;
                        }
                        row.Value = Fmt(value);
                        // The DataType attribute is a NodeId; its numeric part is shown by name,
                        // so 11 becomes "Double" and an id outside the table becomes "i=<id>".
                        if (attr == UaSv.AttrDataType)
                        {
                            var ut = ToU32(value);
                            row.Value = ut is { } t ? BuiltInName(t) : Fmt(value);
                            return;
                        }
                        if (attr == UaSv.AttrValue)
                        {
                            // The DataType column of the Value row comes from the type of the
                            // variant that was read.
                            row.DType = BuiltInName(UaVariant.TypeIdOf(value?.Value));
                            return;
                        }
                        if (attr == 81u || attr == 82u)
                        {
                            row.Value = ToLocal(value);
                        }
                    });
                }
                catch (Exception)
                {
                    Dispatcher.UIThread.Post(() => row.Value = "—");
                }
            });
        }
        // The cache is taken before the reads complete and holds the same row objects.
        tag.AttrCache = new List<AttrRow>(_attrRows);
    }

    /// <summary>
    /// Extracts a numeric id: NodeIds and boxed NodeIds give their Numeric part, other convertible
    /// values go through Convert.ToUInt32 with the invariant culture, and anything else gives null
    /// so the caller falls back to Fmt.
    /// </summary>
    private static uint? ToU32(UaVariant v)
    {
        return v?.Value switch
        {
            NodeId ni => ni.Numeric,
            UaNodeIdBox ub => ub.Value.Numeric,
            IConvertible c => Convert.ToUInt32(c, System.Globalization.CultureInfo.InvariantCulture),
            _ => null
        };
    }

    // UA DateTime = UTC; the Variables panel wants local time, not RFC3339.
    private static string ToLocal(UaVariant v)
    {
        if (v?.Value is not DateTime dt) return Fmt(v);
        var u = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt;
        return u.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
    }

    /// <summary>
    /// Maps built-in type ids 0–25 to their names; any other id is shown as "i=" plus the number,
    /// such as "i=1000".
    /// </summary>
    private static string BuiltInName(uint id) => id switch
    {
        0 => "Null",
        UaVariant.TypeBoolean => "Boolean",
        UaVariant.TypeSByte => "SByte",
        UaVariant.TypeByte => "Byte",
        UaVariant.TypeInt16 => "Int16",
        UaVariant.TypeUInt16 => "UInt16",
        UaVariant.TypeInt32 => "Int32",
        UaVariant.TypeUInt32 => "UInt32",
        UaVariant.TypeInt64 => "Int64",
        UaVariant.TypeUInt64 => "UInt64",
        UaVariant.TypeFloat => "Float",
        UaVariant.TypeDouble => "Double",
        UaVariant.TypeString => "String",
        UaVariant.TypeDateTime => "DateTime",
        UaVariant.TypeGuid => "Guid",
        UaVariant.TypeByteString => "ByteString",
        UaVariant.TypeXmlElement => "XmlElement",
        UaVariant.TypeNodeId => "NodeId",
        UaVariant.TypeExpandedNodeId => "ExpandedNodeId",
        UaVariant.TypeStatusCode => "StatusCode",
        UaVariant.TypeQualifiedName => "QualifiedName",
        UaVariant.TypeLocalizedText => "LocalizedText",
        UaVariant.TypeExtensionObject => "ExtensionObject",
        UaVariant.TypeDataValue => "DataValue",
        UaVariant.TypeVariant => "Variant",
        UaVariant.TypeDiagnosticInfo => "DiagnosticInfo",
        _ => "i=" + id.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Parses the text as bool, then long, then double, then keeps it as a string, all with the
    /// invariant culture: "true" becomes bool, "42" becomes long, "4.2" or "1e3" becomes double,
    /// and "abc" becomes string. The write runs on the thread pool.
    /// </summary>
    private void WriteSelectedValue()
    {
        var client = _client;
        var tag = _selected;
        var text = (_writeBox.Text ?? string.Empty).Trim();
        if (client is null || tag is null)
        {
            SetStatus(Lang.T("请先连接并选中节点", "Connect and select a node first"));
            return;
        }
        if (text.Length == 0)
        {
            SetStatus(Lang.T("请在写入框输入值", "Enter a value in the write box"));
            return;
        }

        object value;
        if (bool.TryParse(text, out var bv)) value = bv;
        else if (long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l)) value = l;
        else if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) value = d;
        else value = text;

        _ = Task.Run(() =>
        {
            try
            {
                // A single-item write; its one status is taken from the first result.
                var status = client.Write(new[] { (tag.Id, value) })[0];
                Dispatcher.UIThread.Post(() =>
                {
                    Log(status.IsGood ? "INFO" : "WARNING",
                        $"Write {tag.Id} = {text} → {StatusText(status)}");
                    // Only if the node is still selected: a good write shows the written value and
                    // its type without a re-read, and a bad write reloads all attributes from the
                    // server.
                    if (ReferenceEquals(_selected, tag) && _attrValueRow is not null)
                    {
                        if (status.IsGood)
                        {
                            _attrValueRow.Value = Fmt(new UaVariant(value, false));
                            _attrValueRow.DType = BuiltInName(UaVariant.TypeIdOf(value));
                        }
                        else
                        {
                            LoadAttributes(tag);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => Log("WARNING", $"Write {tag.Id}" + Lang.T(" 失败：", " failed: ") + ex.Message));
            }
        });
    }

    /// <summary>
    /// Adds the selected node as a subscription row with a fresh handle, rejects duplicates by node
    /// id, warns but still subscribes for non-variables, seeds the value with one read and rebuilds
    /// the subscription.
    /// </summary>
    private void AddSubscription()
    {
        var client = _client;
        var tag = _selected;
        if (client is null || tag is null)
        {
            SetStatus(Lang.T("请先连接并选中节点", "Connect and select a node first"));
            return;
        }

        if (_subRows.Any(r => r.Node.Equals(tag.Id)))
        {
            SetStatus(Lang.T("该节点已在订阅列表", "Node is already in the subscription list"));
            return;
        }
        var row = new SubRow { Handle = _nextHandle++, Node = tag.Id, Name = tag.Name, Value = "…", Status = "…" };
        _subRows.Add(row);
        _subItems.Add((tag.Id, row.Handle));
        Log("INFO", Lang.Zh ? $"订阅 {tag.Id}（{tag.Name}）" : $"Subscribed {tag.Id} ({tag.Name})");
        if (tag.Class != 2)
            Log("WARNING", Lang.Zh ? $"提示：所选为非变量节点（{ClassName(tag.Class)}），订阅通常应选变量位号。"
                                    : $"Hint: selected node is not a variable ({ClassName(tag.Class)}); subscriptions usually target variable tags.");

        // Seed the initial value once via Read.
        ReadInitialValue(row);
        Resubscribe();
    }

    /// <summary>
    /// Reads the Value attribute (id 13) once in the background. The result is dropped if the
    /// client changed, and it only fills a row that still shows "…" or nothing; read failures leave
    /// the row as it is.
    /// </summary>
    private void ReadInitialValue(SubRow row)
    {
        var client = _client;
        if (client is null) return;
        _ = Task.Run(() =>
        {
            try
            {
                var (st, v) = client.Read(row.Node, UaSv.AttrValue);
                Dispatcher.UIThread.Post(() =>
                {
                    if (!ReferenceEquals(_client, client)) return;
                    if (st.IsGood && (row.Value == "…" || row.Value.Length == 0))
                    {
                        row.Value = Fmt(v);
                        row.Status = "Good";
                        row.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    }
                });
            }
            catch { }
        });
    }

    /// <summary>
    /// Removes the row and its monitored item by handle, then rebuilds the subscription without it.
    /// </summary>
    private void RemoveSelectedSubscription()
    {
        var target = _subSelected;
        if (target is null)
        {
            SetStatus(Lang.T("请先在 Subscriptions 列表选中一行", "Select a row in the Subscriptions list first"));
            return;
        }
        _subSelected = null;
        _subRows.Remove(target);
        _subItems.RemoveAll(i => i.Handle == target.Handle);
        Log("INFO", Lang.T("退订 ", "Unsubscribed ") + target.Node);
        Resubscribe();
    }

    /// <summary>
    /// Always disposes the current subscription and creates a new one holding every item, with a
    /// 1000 ms publishing interval; with no items, or no client, no subscription exists afterwards.
    /// </summary>
    private void Resubscribe()
    {
        var client = _client;
        try { _sub?.Dispose(); } catch { }
        _sub = null;
        if (client is null || _subItems.Count == 0)
            return;

        try
        {
            _sub = client.Subscribe(1000d, _subItems.ToArray());
            _sub.OnNotification = (handle, dv) =>
            {
                // Notifications arrive off the UI thread, so they are posted; a handle whose row
                // has been removed is ignored.
                Dispatcher.UIThread.Post(() =>
                {
                    var row = _subRows.FirstOrDefault(r => r.Handle == handle);
                    if (row is null) return;
                    row.Value = Fmt(dv.Value);
                    row.Status = StatusText(dv.Status);
                    // Uses the source timestamp when present, otherwise the local receive time.
                    row.Time = (dv.SourceTimestamp ?? DateTime.Now).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
                });
            };
            _sub.OnFault = ex => Dispatcher.UIThread.Post(() => Log("WARNING", Lang.T("订阅中断：", "Subscription fault: ") + ex.Message));
            Log("INFO", Lang.Zh ? $"订阅生效：监控项 {_subItems.Count} 个（发布间隔 1000ms）" : $"Subscription active: {_subItems.Count} monitored items (1000 ms interval)");
        }
        catch (Exception ex)
        {
            Log("WARNING", Lang.T("订阅失败：", "Subscribe failed: ") + ex.Message);
        }
    }

    /// <summary>
    /// Reads history for the current history target if there is one, otherwise for the selected
    /// tree node.
    /// </summary>
    private void LoadHistory()
    {
        if (_histTarget is { } o) { LoadHistoryFor(o.Node, o.Name); return; }
        var t = _selected;
        if (t is null) { SetStatus(Lang.T("请先连接并选中节点", "Connect and select a node first")); return; }
        LoadHistoryFor(t.Id, t.Name);
    }

    /// <summary>
    /// The look-back comes from the hours box; text that is not a number, or is zero or negative,
    /// falls back to 24, while "6" reads from now minus 6 h until now. The target is set before the
    /// read starts, so an older read still in flight is discarded when it returns.
    /// </summary>
    private void LoadHistoryFor(NodeId node, string name)
    {
        var client = _client;
        if (client is null) { SetStatus(Lang.T("请先连接并选中节点", "Connect and select a node first")); return; }
        var hours = int.TryParse(_histHours.Text, out var h) && h > 0 ? h : 24;
        var endUtc = DateTime.UtcNow;
        var startUtc = endUtc.AddHours(-hours);
        _histTarget = (node, name);
        _ = Task.Run(() =>
        {
            try
            {
                // Page through the complete backlog.
                var points = client.ReadHistoryRawAll(node, startUtc, endUtc, 0u);
                Dispatcher.UIThread.Post(() =>
                {
                    // The result is dropped if the history target moved to another node during the
                    // read.
                    if (!_histTarget.HasValue || !_histTarget.Value.Node.Equals(node)) return;
                    _histRows.Clear();
                    foreach (var dv in points)
                        _histRows.Add(new UaDataValueRow
                        {
                            Name = name,
                            Value = Fmt(dv.Value),
                            Status = StatusText(dv.Status),
                            Time = dv.SourceTimestamp?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "-",
                        });
                    _histNode.Text = Lang.Zh ? $"{name}（{points.Count} 点，回溯 {hours} 小时）" : $"{name} ({points.Count} points, last {hours} h)";
                    // Clear and Export are enabled only when the read returned points.
                    _histClearBtn!.IsEnabled = _histExportBtn!.IsEnabled = points.Count > 0;
                    Log("INFO", Lang.Zh ? $"历史读取 {node}：{points.Count} 点" : $"History read {node}: {points.Count} points");
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (!_histTarget.HasValue || !_histTarget.Value.Node.Equals(node)) return;
                    _histRows.Clear();
                    _histNode.Text = name + Lang.T("：无历史或读取失败", ": no history or read failed");
                    Log("WARNING", Lang.Zh ? $"历史读取 {node} 失败：{ex.Message}" : $"History read {node} failed: {ex.Message}");
                });
            }
        });
    }

    /// <summary>
    /// The suggested file name takes the tag name from the history label, cut at the full-width
    /// parenthesis and then at the first space, so "Speed (120 points, last 24 h)" gives
    /// "history_Speed_" plus the current time.
    /// </summary>
    private async Task ExportHistoryCsvAsync()
    {
        if (_histRows.Count == 0)
        {
            SetStatus(Lang.T("历史表为空，请先读取历史", "History is empty; read history first"));
            return;
        }
        var opts = new FilePickerSaveOptions
        {
            SuggestedFileName = "history_" + (_histNode.Text.Length > 0 ? _histNode.Text.Split('（')[0].Split(' ')[0] : "tag") + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } } }
        };
        var file = await StorageProvider.SaveFilePickerAsync(opts);
        // A cancelled dialog writes nothing; only a platform without a save dialog falls back to
        // the suggested name in the user's profile folder.
        if (file is null && StorageProvider.CanSave)
            return;
        var fpath = file?.Path?.LocalPath
            ?? System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), opts.SuggestedFileName!);
        var sb = new System.Text.StringBuilder();
        // Columns follow the history grid, and the file is written as UTF-8 with a byte-order
        // mark.
        sb.AppendLine("DisplayName,Value,Confidence,Timestamp");
        foreach (var r in _histRows)
            sb.AppendLine(string.Join(',', CsvEsc(r.Name), CsvEsc(r.Value), CsvEsc(r.Status), CsvEsc(r.Time)));
        try
        {
            await System.IO.File.WriteAllTextAsync(fpath, sb.ToString(), new System.Text.UTF8Encoding(true));
            Log("INFO", Lang.T("历史已导出 ", "History exported ") + fpath + "（" + _histRows.Count + Lang.T(" 点）", " points)"));
            SetStatus(Lang.T("已导出 ", "Exported ") + System.IO.Path.GetFileName(fpath));
        }
        catch (Exception ex) { Log("WARNING", Lang.T("导出失败：", "Export failed: ") + ex.Message); }
    }

    /// <summary>
    /// Quotes a field containing a comma or a double quote and doubles its quotes, so a"b,c becomes
    /// "a""b,c".
    /// </summary>
    private static string CsvEsc(string s) => s.Contains(',') || s.Contains('"') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    /// <summary>
    /// Reads the EventNotifier attribute (id 12) of the selected node in the background and appends
    /// the value and status, or the error, to the Events list.
    /// </summary>
    private void CheckEventNotifier()
    {
        var client = _client;
        var tag = _selected;
        if (client is null || tag is null)
        {
            SetStatus(Lang.T("请先连接并选中节点", "Connect and select a node first"));
            return;
        }
        _ = Task.Run(() =>
        {
            try
            {
                var (status, value) = client.Read(tag.Id, UaSv.AttrEventNotifier);
                Dispatcher.UIThread.Post(() =>
                {
                    _eventLog.Items.Add($"{tag.Name}  EventNotifier={(status.IsGood ? Fmt(value) : "—")}  {StatusText(status)}  <{DateTime.Now:HH:mm:ss}>");
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() => _eventLog.Items.Add($"{tag.Name}" + Lang.T(" EventNotifier 读取失败：", " EventNotifier read failed: ") + ex.Message));
            }
        });
    }

    /// <summary>
    /// Null and a missing variant both give "null"; DateTime is shown to whole seconds;
    /// IFormattable values use the invariant culture, so 3.5 prints as "3.5" in any locale.
    /// </summary>
    private static string Fmt(UaVariant? variant)
    {
        var val = variant?.Value;
        if (val is null)
            return "null";
        if (val is DateTime dt)
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        return val switch
        {
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => val.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Good statuses print as "Good", and anything else as "Bad " followed by the status's own
    /// text.
    /// </summary>
    private static string StatusText(UaStatus status) => status.IsGood ? "Good" : ("Bad " + status);

    /// <summary>
    /// Maps node-class numbers 1–8 to names for warnings; any other value gives the generic "Node".
    /// </summary>
    private static string ClassName(uint nodeClass) => nodeClass switch
    {
        1 => Lang.T("对象", "Object"),
        2 => Lang.T("变量", "Variable"),
        3 => Lang.T("方法", "Method"),
        4 => Lang.T("对象类型", "ObjectType"),
        5 => Lang.T("变量类型", "VariableType"),
        6 => Lang.T("引用类型", "ReferenceType"),
        7 => Lang.T("数据类型", "DataType"),
        8 => Lang.T("视图", "View"),
        _ => Lang.T("节点", "Node")
    };

    /// <summary>
    /// Tree row model. Children, HasChildren and IsExpanded feed the expander column. HasChildren
    /// starts true so an unbrowsed node shows an expander, and setting IsExpanded to true calls
    /// ExpandRequested.
    /// </summary>
    private sealed class NodeTag : System.ComponentModel.INotifyPropertyChanged
    {
        public NodeId Id;
        public uint Class; // NodeClass as a number
        /// <summary>
        /// Set once a browse has started or finished; reset when a browse fails or its client was
        /// replaced.
        /// </summary>
        public bool Loaded;
        public NodeTag? Parent;
        /// <summary>
        /// Attribute rows read for this node; SelectNode shows them without reading again.
        /// </summary>
        public List<AttrRow>? AttrCache;
        public System.Action<NodeTag>? ExpandRequested;
        public string NodeIdText => Id.ToString();
        public ObservableCollection<NodeTag> Children { get; } = new();
        private bool _hasChildren = true;
        private bool _isExpanded;
        public bool HasChildren
        {
            get => _hasChildren;
            set 
            {
                if (_hasChildren != value)
                {
                    _hasChildren = value;
                    Changed();
                }
            }
        }
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                // Expansion from the grid binding or from code both pass through here, so both
                // paths start a browse.
                if (value) ExpandRequested?.Invoke(this);
                Changed();
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        /// <summary>
        /// Plain fields without change notification, set once when the node is created.
        /// </summary>
        public string Name = string.Empty;
        public string BrowseName = string.Empty;
    }

    /// <summary>
    /// Carries the URL, connection options and subscribed nodes with display names from the old
    /// window to the new one when the language is switched.
    /// </summary>
    internal sealed class SessionHandoff
    {
        public string Url = string.Empty;
        public UaClientOptions Opt = new UaClientOptions();
        public List<(NodeId, string)> Subs = new List<(NodeId, string)>();
    }

    /// <summary>
    /// Subscription grid row; Handle and Node stay fixed, while the displayed strings raise change
    /// notifications so that notifications update the cells in place.
    /// </summary>
    private sealed class SubRow : System.ComponentModel.INotifyPropertyChanged
    {
        public uint Handle;
        public NodeId Node;
        private string _name = string.Empty;
        public string Name { get => _name; set => Set(ref _name, value); }
        private string _value = string.Empty;
        public string Value { get => _value; set => Set(ref _value, value); }
        private string _status = string.Empty;
        public string Status { get => _status; set => Set(ref _status, value); }
        private string _time = string.Empty;
        public string Time { get => _time; set => Set(ref _time, value); }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Set(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Attribute grid row; background reads update Value and DType in place through change
    /// notification.
    /// </summary>
    private sealed class AttrRow : System.ComponentModel.INotifyPropertyChanged
    {
        private string _name = string.Empty;
        public string Name { get => _name; set => Set(ref _name, value); }
        private string _value = string.Empty;
        public string Value { get => _value; set => Set(ref _value, value); }
        private string _dtype = "-";
        public string DType { get => _dtype; set => Set(ref _dtype, value); }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void Set(ref string field, string value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (field == value) return;
            field = value;
            // Each grid cell's binding re-subscribes to the row when the row is the sender, and the
            // weak event list then skips the next cell's binding for that event, so a single change
            // would stay unpainted; with another sender the bindings only re-read the row.
            PropertyChanged?.Invoke(name, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Immutable history grid row; a history read replaces the whole collection instead of editing
    /// rows.
    /// </summary>
    private sealed class UaDataValueRow
    {
        public string Name { get; init; } = string.Empty;
        public string Value { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string Time { get; init; } = string.Empty;
    }
}
