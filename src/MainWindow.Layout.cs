/*
 * Builds the main window's whole visual tree in code, with no markup file. InitializeComponent
 * sets the window's own properties, adds the shared styles, then calls the builders for the top
 * bar, status bar and main area and places them in a root DockPanel. Each builder creates its
 * controls, stores them in the internal fields and registers them by name through Named in one
 * NameScope, so other code can reach a control by field or by name. Most colours are
 * DynamicResourceExtension lookups of "Tf..." brush keys, so replacing those resources recolours
 * the open window. The name scope is attached to the window and completed only after every control
 * has been registered.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace TimeFactorWorkbench
{
    // The window's controls and styles, built in code: the top bar, the status bar, the two
    // tabs and the canvas the pedal face is drawn on.
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every control field starts as null! and is assigned only while InitializeComponent runs,
        /// so code that reads these fields must not run before the constructor has called it.
        /// </summary>
        internal DockPanel Root = null!;
        internal Border TopBar = null!;
        internal ComboBox CboIn = null!;
        internal ComboBox CboOut = null!;
        internal Button BtnConnect = null!;
        internal Button BtnRefreshPorts = null!;
        internal Ellipse LedConnected = null!;
        internal TextBlock TxtConnected = null!;
        internal TextBlock TxtKnobValues = null!;
        internal RadioButton RbPercent = null!;
        internal RadioButton RbUnits = null!;
        internal Button BtnHelp = null!;
        internal Button BtnSettings = null!;
        internal Button BtnCoffee = null!;
        internal Border StatusBar = null!;
        internal TextBlock TxtStatus = null!;
        internal TextBlock TxtStyleLabel = null!;
        internal ComboBox CboStyle = null!;
        internal Border PatchPanel = null!;
        internal StackPanel PedalOptions = null!;
        internal CheckBox ChkFollow = null!;
        internal TextBlock TxtModeLabel = null!;
        internal RadioButton RbPlay = null!;
        internal RadioButton RbBank = null!;
        internal TabControl LeftTabs = null!;
        internal TabItem TabPresets = null!;
        internal Button BtnReadPresets = null!;
        internal Button BtnShowAll = null!;
        internal ProgressBar PrgPresets = null!;
        internal TextBlock TxtPresetCount = null!;
        internal Button BtnPresetToMine = null!;
        internal ListBox LstPresets = null!;
        internal TabItem TabMine = null!;
        internal Button BtnLoad = null!;
        internal Button BtnSaveAs = null!;
        internal Button BtnRename = null!;
        internal Button BtnDelete = null!;
        internal Button BtnOpenFolder = null!;
        internal ListBox LstPatches = null!;
        internal Border Face = null!;
        internal Canvas PedalCanvas = null!;

        /// <summary>
        /// The order of steps matters here. Styles are added before any control exists. The three
        /// builders each fill their fields and register names in the same scope. The root DockPanel
        /// then docks the top bar first and the status bar second, and the main area, as last
        /// child, fills the space left between them. The scope is attached and completed last, once
        /// no more names will be added.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            Title = "TimeFactor Workbench V1.1 - SyveVo";
            Width = 1560;
            Height = 820;
            MinWidth = 1400;
            MinHeight = 740;
            FontFamily = new FontFamily("Segoe UI, Inter, Helvetica Neue, Arial");
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://TimeFactorWorkbench/Assets/AppIcon-256.png")));

            AddStyles();

            var topBar = BuildTopBar(nameScope);
            var statusBar = BuildStatusBar(nameScope);
            var mainArea = BuildMainArea(nameScope);

            Root = Named(nameScope, "Root", new DockPanel
            {
                Children = { topBar, statusBar, mainArea }
            });
            Content = Root;

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Sets the element's Name and registers it in the scope, then returns the same element so
        /// it can be assigned inline. The Name matters beyond lookup: the style selectors that
        /// match by name, such as the ones for BtnCoffee, depend on it. Each name must be unique
        /// within the scope.
        /// </summary>
        private static T Named<T>(NameScope scope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        /// <summary>
        /// Wraps a resource key in a DynamicResourceExtension, so the setter's value follows the
        /// resource. When the brush behind a key such as "TfBorderBrush" changes, every control
        /// styled with it updates without being rebuilt.
        /// </summary>
        private static Setter ResourceSetter(AvaloniaProperty property, string resourceKey) =>
            new Setter(property, new DynamicResourceExtension(resourceKey));

        /// <summary>
        /// The styles are added to the window's Styles in this order. When two matching styles have
        /// the same specificity, the one added later wins. That is why the class styles such as
        /// "primary" come after the plain Button style and override its Background and Foreground.
        /// </summary>
        private void AddStyles()
        {
            // The "panel" class gives a Border the themed panel background and border, with 8-px
            // rounded corners and 10-px padding. In this file PatchPanel is the only Border that
            // uses it.
            Styles.Add(new Style(x => x.OfType<Border>().Class("panel"))
            {
                Setters =
                {
                    ResourceSetter(Border.BackgroundProperty, "TfPanelBrush"),
                    ResourceSetter(Border.BorderBrushProperty, "TfBorderBrush"),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10)),
                }
            });

            // The "heading" class for TextBlocks: 14-pt semi-bold text with an 8-px gap below it.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("heading"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 8)),
                }
            });

            // The base look for every Button in the window. Background, foreground and border are
            // resource-driven, and content is centred. The later class styles override parts of
            // it.
            Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfButtonBrush"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "TfTextBrush"),
                    ResourceSetter(TemplatedControl.BorderBrushProperty, "TfBorderBrush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // Hover, pressed and disabled colours are applied by the theme to the template's
            // PART_ContentPresenter, not to the Button itself, so setting Background on the Button
            // would not change them. Keeping the normal button brush and switching only the text
            // to the disabled brush makes a disabled button read as greyed text on the usual face.
            Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfButtonBrush"),
                    ResourceSetter(ContentPresenter.ForegroundProperty, "TfDisabledTextBrush"),
                    ResourceSetter(ContentPresenter.BorderBrushProperty, "TfBorderBrush"),
                }
            });

            // The "primary" class marks the main action of a group, for example BtnConnect,
            // BtnReadPresets and BtnLoad. It uses the accent brushes and no border.
            Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfAccentBrush"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "TfAccentTextBrush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // Without this presenter style, hovering a primary button would show the theme's
            // generic hover colour. Re-applying the accent brushes at opacity 0.9 keeps the accent
            // colour and dims it slightly on hover.
            Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfAccentBrush"),
                    ResourceSetter(ContentPresenter.ForegroundProperty, "TfAccentTextBrush"),
                    new Setter(Visual.OpacityProperty, 0.9),
                }
            });

            // The "danger" class, used by BtnDelete, uses the danger brush with a fixed white
            // foreground that does not follow the resources.
            Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfDangerBrush"),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // Hover for danger buttons keeps the same brushes at opacity 0.9, in the same way as
            // the primary hover style.
            Styles.Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfDangerBrush"),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                    new Setter(Visual.OpacityProperty, 0.9),
                }
            });

            // The "tile" class makes a full-width button 44 px tall with left-aligned, vertically
            // centred semi-bold content and a 6-px gap below. It is meant for list-like stacks of
            // buttons.
            Styles.Add(new Style(x => x.OfType<Button>().Class("tile"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 44d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                }
            });

            // "tile" together with "current" highlights one tile in the accent colours. Both
            // classes must be present, so the plain "current" class alone changes nothing here.
            Styles.Add(new Style(x => x.OfType<Button>().Class("tile").Class("current"))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfAccentBrush"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "TfAccentTextBrush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // Keeps the current tile's accent colours while the pointer is over it, instead of the
            // theme's hover colour. No opacity change is applied, unlike the primary and danger
            // hover styles.
            Styles.Add(new Style(x => x.OfType<Button>().Class("tile").Class("current").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfAccentBrush"),
                    ResourceSetter(ContentPresenter.ForegroundProperty, "TfAccentTextBrush"),
                }
            });

            // The "footswitch" class draws a round silver button. With width and height both 74, a
            // corner radius of 37 (half of 74) turns the square into a circle.
            Styles.Add(new Style(x => x.OfType<Button>().Class("footswitch"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 74d),
                    new Setter(Layoutable.HeightProperty, 74d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(37)),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfSilverBrush"),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF707070)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                }
            });

            // On hover a footswitch keeps its silver face, and only the border darkens, from the
            // grey used in the base style to a darker grey.
            Styles.Add(new Style(x => x.OfType<Button>().Class("footswitch").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfSilverBrush"),
                    new Setter(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF404040)),
                }
            });

            // While a footswitch is pressed, its face switches to the pressed silver brush.
            Styles.Add(new Style(x => x.OfType<Button>().Class("footswitch").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfSilverPressedBrush"),
                }
            });

            // A disabled footswitch keeps the silver face but is drawn at opacity 0.6, instead of
            // taking the generic disabled look.
            Styles.Add(new Style(x => x.OfType<Button>().Class("footswitch").Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfSilverBrush"),
                    new Setter(Visual.OpacityProperty, 0.6),
                }
            });

            // The base look for every ListBox: the row-1 brush, a themed border and 4-px rounded
            // corners.
            Styles.Add(new Style(x => x.OfType<ListBox>())
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfRow1Brush"),
                    ResourceSetter(TemplatedControl.BorderBrushProperty, "TfBorderBrush"),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                }
            });

            // Every list item starts on the row-1 brush, with 10 px of horizontal padding and 7 px
            // of vertical padding.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfRow1Brush"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "TfTextBrush"),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7, 10, 7)),
                }
            });

            // NthChild(2, 0) matches items at positions 2, 4, 6 and so on, so even rows take the
            // row-2 brush. Odd rows keep the row-1 brush from the style above, which gives
            // alternating stripes.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().NthChild(2, 0))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfRow2Brush"),
                }
            });

            // A selected item's colours are set on its presenter, because the theme colours
            // selection there; a setter on the ListBoxItem itself would be hidden by the theme.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfSelectedBrush"),
                    ResourceSetter(ContentPresenter.ForegroundProperty, "TfSelectedTextBrush"),
                }
            });

            // Selected and hovered at once would otherwise fall back to the theme's selected-hover
            // colour. Repeating the selected brushes keeps a selected row looking the same under
            // the pointer.
            Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    ResourceSetter(ContentPresenter.BackgroundProperty, "TfSelectedBrush"),
                    ResourceSetter(ContentPresenter.ForegroundProperty, "TfSelectedTextBrush"),
                }
            });

            // A ListBox inside a TabControl with the "tabs" class, which here means LstPresets and
            // LstPatches inside LeftTabs, uses the tab brushes instead of the generic list
            // brushes. The descendant selector is more specific, so it wins over the plain ListBox
            // style.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("tabs").Descendant().OfType<ListBox>())
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfTabSelectedBrush"),
                    ResourceSetter(TemplatedControl.BorderBrushProperty, "TfTabBorderBrush"),
                }
            });

            // List items inside the tabs get compact 8-by-2 padding. MinHeight is set to 0 so that
            // the theme's minimum item height does not keep the rows tall.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("tabs").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfTabSelectedBrush"),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "TfTabTextBrush"),
                }
            });

            // The alternating-row rule again, for lists in the tabs: even rows take the tab
            // alternate brush.
            Styles.Add(new Style(x => x.OfType<TabControl>().Class("tabs").Descendant().OfType<ListBoxItem>().NthChild(2, 0))
            {
                Setters =
                {
                    ResourceSetter(TemplatedControl.BackgroundProperty, "TfTabRowAltBrush"),
                }
            });

            // These selectors match by the Name that Named sets. BtnCoffee sets its Background and
            // Foreground as local values, and local values outrank style setters, so its hover and
            // pressed colours can only be changed on the template's presenter.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnCoffee").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF2CC00)),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFF0D1F2D)),
                }
            });

            // The pressed state uses a slightly darker fill than hover, with the same dark text
            // colour.
            Styles.Add(new Style(x => x.OfType<Button>().Name("BtnCoffee").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE0BC00)),
                    new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFF0D1F2D)),
                }
            });
        }

        /// <summary>
        /// Builds the top bar as a two-column grid. The right column ("Auto") always gets the
        /// natural width of the knob, help, settings and support controls, and the left column
        /// ("*") gets whatever width remains for the MIDI port controls.
        /// </summary>
        private Border BuildTopBar(NameScope scope)
        {
            // The MIDI In and MIDI Out combo boxes are created empty here, with a fixed width of
            // 170 px. Nothing in this file fills them.
            CboIn = Named(scope, "CboIn", new ComboBox { Width = 170 });
            CboOut = Named(scope, "CboOut", new ComboBox { Width = 170 });
            // BtnConnect is the only primary button in the top bar.
            BtnConnect = Named(scope, "BtnConnect", new Button
            {
                Content = "Connect",
                MinWidth = 90,
                Classes = { "primary" },
            });
            BtnRefreshPorts = Named(scope, "BtnRefreshPorts", new Button
            {
                Content = "Refresh",
                [ToolTip.TipProperty] = "Look for MIDI ports again (after plugging in the pedal).",
            });
            // The connection LED is a 16-px circle with a thin translucent outline. No Fill is set
            // here, so it draws only its outline until a fill is assigned.
            LedConnected = Named(scope, "LedConnected", new Ellipse
            {
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Stroke = new ImmutableSolidColorBrush(0x40000000),
                StrokeThickness = 1,
            });
            // TxtConnected starts out as "Not connected" and sits to the right of the LED.
            TxtConnected = Named(scope, "TxtConnected", new TextBlock
            {
                Text = "Not connected",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold,
            });

            // TxtKnobValues is the label for the two radio buttons that follow it.
            TxtKnobValues = Named(scope, "TxtKnobValues", new TextBlock
            {
                Text = "Knobs:",
                VerticalAlignment = VerticalAlignment.Center,
            });
            // RbPercent and RbUnits share the group "KnobValues", so checking one unchecks the
            // other. Percent starts checked. MinWidth = 0 removes the theme's minimum width so the
            // short labels stay compact.
            RbPercent = Named(scope, "RbPercent", new RadioButton
            {
                Content = "%",
                GroupName = "KnobValues",
                IsChecked = true,
                MinWidth = 0,
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Show every knob as a percentage of its turn (0-100%).",
            });
            // The 16-px right margin separates the knob-unit choice from the Help button.
            RbUnits = Named(scope, "RbUnits", new RadioButton
            {
                Content = "ms & units",
                GroupName = "KnobValues",
                MinWidth = 0,
                Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "Show knobs in the pedal's units: delay times in ms, Speed in Hz, Feedback 0-110%, and so on (ranges from the TimeFactor manual). Knobs the manual gives no range for stay in %.",
            });
            // BtnHelp is spaced 8 px from the buttons that follow it.
            BtnHelp = Named(scope, "BtnHelp", new Button
            {
                Content = "Help",
                MinWidth = 80,
                Margin = new Thickness(0, 0, 8, 0),
                [ToolTip.TipProperty] = "Open the TimeFactor Workbench help manual (PDF)",
            });
            // BtnSettings has a 12-px right margin before the last button.
            BtnSettings = Named(scope, "BtnSettings", new Button
            {
                Content = "Settings...",
                MinWidth = 100,
                Margin = new Thickness(0, 0, 12, 0),
                [ToolTip.TipProperty] = "Pedal settings, backup and firmware",
            });
            // The pill-shaped support button sets its colours, zero border and 14-px corner radius
            // as local values. Those outrank the base Button style, which is why its hover and
            // pressed looks are handled by the name-matched styles in AddStyles.
            BtnCoffee = Named(scope, "BtnCoffee", new Button
            {
                Content = "☕ Buy me a coffee",
                Padding = new Thickness(12, 5, 12, 5),
                FontWeight = FontWeight.SemiBold,
                Background = new ImmutableSolidColorBrush(0xFFFFDD00),
                Foreground = new ImmutableSolidColorBrush(0xFF0D1F2D),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(14),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                [ToolTip.TipProperty] = "TimeFactor Workbench is free. If it helps you, you can support SyveVo at buymeacoffee.com/syvevo (opens in your web browser).",
            });

            // The top bar is docked to the top of the root DockPanel and has only a 1-px bottom
            // border as a divider.
            TopBar = Named(scope, "TopBar", new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            // ClipToBounds on the left stack means that, when the window is too
                            // narrow for every port control, the overflow is cut off at the column
                            // edge instead of drawing over the right-hand group.
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            ClipToBounds = true,
                            Margin = new Thickness(0, 0, 12, 0),
                            Children =
                            {
                                new TextBlock { Text = "MIDI In:", VerticalAlignment = VerticalAlignment.Center },
                                CboIn,
                                new TextBlock { Text = "MIDI Out:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) },
                                CboOut,
                                BtnConnect,
                                BtnRefreshPorts,
                                LedConnected,
                                TxtConnected,
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                TxtKnobValues,
                                RbPercent,
                                RbUnits,
                                BtnHelp,
                                BtnSettings,
                                BtnCoffee,
                            }
                        },
                    }
                }
            });
            // The border brush is bound directly to the resource, because no style covers this
            // Border. The binding keeps the divider in step with the current colour style.
            TopBar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("TfBorderBrush"));
            return TopBar;
        }

        /// <summary>
        /// Builds the status bar: a message on the left that takes the remaining width, and the
        /// style picker in an "Auto" column on the right.
        /// </summary>
        private Border BuildStatusBar(NameScope scope)
        {
            // TxtStatus is limited to one line and trimmed with an ellipsis, so a long message is
            // shortened instead of wrapping or pushing the style picker out of view.
            TxtStatus = Named(scope, "TxtStatus", new TextBlock
            {
                Text = "Ready",
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // TxtStyleLabel is the label for the style combo box next to it.
            TxtStyleLabel = Named(scope, "TxtStyleLabel", new TextBlock
            {
                Text = "Style:",
                VerticalAlignment = VerticalAlignment.Center,
            });
            // CboStyle is created empty here, with a fixed width of 150 px.
            CboStyle = Named(scope, "CboStyle", new ComboBox
            {
                Width = 150,
                [ToolTip.TipProperty] = "The Workbench's colour style. Your choice is remembered.",
            });

            // The status bar is docked to the bottom, with a 1-px top border, the mirror image of
            // the top bar.
            StatusBar = Named(scope, "StatusBar", new Border
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Padding = new Thickness(12, 5, 12, 5),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        TxtStatus,
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(12, 0, 0, 0),
                            Children = { TxtStyleLabel, CboStyle }
                        },
                    }
                }
            });
            // The same direct resource binding as the top bar, so both dividers use the same
            // brush.
            StatusBar.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("TfBorderBrush"));
            return StatusBar;
        }

        /// <summary>
        /// Builds the main area. It is a fixed-width side panel, holding the pedal options and the
        /// two tabs, next to the scalable pedal face.
        /// </summary>
        private Grid BuildMainArea(NameScope scope)
        {
            // ChkFollow starts ticked.
            ChkFollow = Named(scope, "ChkFollow", new CheckBox
            {
                Content = "Follow pedal knobs",
                IsChecked = true,
                [ToolTip.TipProperty] = "When ticked, the screen keeps up with the pedal: turn a knob or change preset on the TimeFactor and the screen shows it about 2 seconds later.",
            });
            // TxtModeLabel uses a smaller 12-pt font and sits just above the two mode radio
            // buttons.
            TxtModeLabel = Named(scope, "TxtModeLabel", new TextBlock
            {
                Text = "The pedal's footswitches are in:",
                FontSize = 12,
                Margin = new Thickness(0, 2, 0, 0),
            });
            // RbPlay and RbBank share the group "PedalMode", which keeps them exclusive of each
            // other and separate from the knob-unit pair. Play mode starts checked.
            RbPlay = Named(scope, "RbPlay", new RadioButton
            {
                Content = "Play mode",
                GroupName = "PedalMode",
                IsChecked = true,
            });
            RbBank = Named(scope, "RbBank", new RadioButton
            {
                Content = "Bank mode",
                GroupName = "PedalMode",
            });
            // PedalOptions is docked to the bottom of the side panel's DockPanel, so the tabs
            // added after it take all the height above it.
            PedalOptions = Named(scope, "PedalOptions", new StackPanel
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Spacing = 4,
                Margin = new Thickness(2, 10, 0, 0),
                Children =
                {
                    ChkFollow,
                    TxtModeLabel,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 14,
                        Children = { RbPlay, RbBank }
                    },
                }
            });

            // The two tab builders fill their own control fields before the tabs are placed in
            // LeftTabs.
            TabPresets = BuildPresetsTab(scope);
            TabMine = BuildMineTab(scope);

            // The "tabs" class is what connects this TabControl to the tab-specific list styles in
            // AddStyles.
            LeftTabs = Named(scope, "LeftTabs", new TabControl
            {
                Classes = { "tabs" },
                Items = { TabPresets, TabMine },
            });

            // The side panel uses the "panel" class. Its 10-px right margin sits inside the first
            // grid column and forms the gap before the pedal face.
            PatchPanel = Named(scope, "PatchPanel", new Border
            {
                Classes = { "panel" },
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new DockPanel
                {
                    Children = { PedalOptions, LeftTabs }
                }
            });

            // The canvas is given a fixed logical size from PedalWidth and PedalHeight, so
            // everything drawn on it can use those fixed coordinates whatever the window size.
            PedalCanvas = Named(scope, "PedalCanvas", new Canvas
            {
                Width = PedalWidth,
                Height = PedalHeight,
            });
            // The Viewbox with Uniform stretch scales the fixed-size canvas to fit column 1 while
            // keeping its aspect ratio, so the pedal face grows and shrinks with the window
            // without distortion.
            Face = Named(scope, "Face", new Border
            {
                [Grid.ColumnProperty] = 1,
                Child = new Viewbox
                {
                    Stretch = Stretch.Uniform,
                    Child = PedalCanvas,
                }
            });

            // "310,*" fixes the side column at 310 px and gives the rest to the face. For example,
            // at the default width of 1560, the grid's 10-px margins on each side leave 1540 px,
            // so the face column gets 1540 - 310 = 1230 px.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("310,*"),
                Margin = new Thickness(10),
                Children = { PatchPanel, Face }
            };
        }

        /// <summary>
        /// Builds the "Pedal Presets" tab: a button stack at the top, the save button at the
        /// bottom, and LstPresets filling the space between.
        /// </summary>
        private TabItem BuildPresetsTab(NameScope scope)
        {
            // BtnReadPresets stretches to the full width of the tab.
            BtnReadPresets = Named(scope, "BtnReadPresets", new Button
            {
                Content = "Read Presets",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Classes = { "primary" },
            });
            // BtnShowAll starts hidden and takes no space in the stack until it is made visible.
            BtnShowAll = Named(scope, "BtnShowAll", new Button
            {
                Content = "Show All Presets",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsVisible = false,
                [ToolTip.TipProperty] = "Show all 100 presets again.",
            });
            // The progress bar runs from 0 to PresetCount and starts hidden. MinHeight is set
            // along with Height so that the theme's minimum height does not override the thin 6-px
            // bar.
            PrgPresets = Named(scope, "PrgPresets", new ProgressBar
            {
                Minimum = 0,
                Maximum = PresetCount,
                Height = 6,
                MinHeight = 6,
                IsVisible = false,
            });
            // TxtPresetCount starts empty and hidden.
            TxtPresetCount = Named(scope, "TxtPresetCount", new TextBlock
            {
                Text = "",
                FontSize = 12,
                IsVisible = false,
            });
            // BtnPresetToMine is docked at the bottom of the tab.
            BtnPresetToMine = Named(scope, "BtnPresetToMine", new Button
            {
                Content = "Save to My Patches...",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [ToolTip.TipProperty] = "Save the selected preset on this computer, in the My Patches tab.",
            });
            // The 6-px top margin separates the list from the button stack above it.
            LstPresets = Named(scope, "LstPresets", new ListBox
            {
                Margin = new Thickness(0, 6, 0, 0),
            });

            // In this DockPanel the top stack and the bottom stack are docked first, and
            // LstPresets, as the last child, fills whatever height remains.
            return Named(scope, "TabPresets", new TabItem
            {
                Header = "Pedal Presets",
                Content = new DockPanel
                {
                    Margin = new Thickness(10),
                    Children =
                    {
                        new StackPanel
                        {
                            // The hidden progress bar and count text take no space, so the top
                            // stack grows only when they are shown.
                            [DockPanel.DockProperty] = Dock.Top,
                            Spacing = 6,
                            Children = { BtnReadPresets, BtnShowAll, PrgPresets, TxtPresetCount }
                        },
                        new StackPanel
                        {
                            [DockPanel.DockProperty] = Dock.Bottom,
                            Spacing = 6,
                            Margin = new Thickness(0, 10, 0, 0),
                            Children = { BtnPresetToMine }
                        },
                        LstPresets,
                    }
                }
            });
        }

        /// <summary>
        /// Builds the "My Patches" tab: a caption at the top, the action buttons at the bottom, and
        /// LstPatches filling the space between.
        /// </summary>
        private TabItem BuildMineTab(NameScope scope)
        {
            // BtnLoad is the primary action of this tab.
            BtnLoad = Named(scope, "BtnLoad", new Button
            {
                Content = "Load to Pedal",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Classes = { "primary" },
                [ToolTip.TipProperty] = "Send the selected patch to the pedal so you can play it. (Double-clicking a patch does the same.) The pedal's saved presets aren't changed.",
            });
            // BtnSaveAs stretches to the full width of the tab, like the other buttons here.
            BtnSaveAs = Named(scope, "BtnSaveAs", new Button
            {
                Content = "Save Patch As...",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [ToolTip.TipProperty] = "Save the pedal's current sound on this computer under a name you choose.",
            });
            // Rename and Delete share one row. The column template "*,6,*" gives each of them half
            // of the remaining width, with a fixed 6-px gap column between them, so Rename takes
            // column 0 and Delete takes column 2.
            BtnRename = Named(scope, "BtnRename", new Button
            {
                [Grid.ColumnProperty] = 0,
                Content = "Rename...",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [ToolTip.TipProperty] = "Give the selected patch a new name.",
            });
            // BtnDelete uses the danger style, so it stands out from the neighbouring Rename
            // button.
            BtnDelete = Named(scope, "BtnDelete", new Button
            {
                [Grid.ColumnProperty] = 2,
                Content = "Delete",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Classes = { "danger" },
                [ToolTip.TipProperty] = "Delete the selected patch from this computer.",
            });
            // BtnOpenFolder is the last button in the bottom stack.
            BtnOpenFolder = Named(scope, "BtnOpenFolder", new Button
            {
                Content = "Open Patch Folder",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                [ToolTip.TipProperty] = "Show the folder where your patches are kept (Documents > SyveVo > TimeFactor Patches).",
            });
            // LstPatches is added as the last child of the tab's DockPanel, so it takes all the
            // height between the caption and the buttons.
            LstPatches = Named(scope, "LstPatches", new ListBox());

            // Same layout scheme as the presets tab: the docked top and bottom elements come
            // first, and the list fills the rest.
            return Named(scope, "TabMine", new TabItem
            {
                Header = "My Patches",
                Content = new DockPanel
                {
                    Margin = new Thickness(10),
                    Children =
                    {
                        new TextBlock
                        {
                            // The caption is docked at the top and uses the smaller 12-pt size of
                            // the other secondary labels.
                            [DockPanel.DockProperty] = Dock.Top,
                            Text = "Patches saved on this computer:",
                            FontSize = 12,
                            Margin = new Thickness(0, 0, 0, 6),
                        },
                        new StackPanel
                        {
                            [DockPanel.DockProperty] = Dock.Bottom,
                            Spacing = 6,
                            Margin = new Thickness(0, 10, 0, 0),
                            Children =
                            {
                                BtnLoad,
                                BtnSaveAs,
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,6,*"),
                                    Children = { BtnRename, BtnDelete }
                                },
                                BtnOpenFolder,
                            }
                        },
                        LstPatches,
                    }
                }
            });
        }
    }
}
