/*
 * Builds the whole settings page in code: display, graphics and audio cards stacked in a scrolling
 * form, followed by a launcher-settings slot and a footer with Reset, Revert and Apply buttons and
 * a status line. Each control that other code reaches is stored in a field and registered by name.
 * Click handlers are attached as the controls are created. The name scope is attached to the view
 * and completed only after every element is registered.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroVex;

public partial class GameSettingsView : UserControl
{
    /// <summary>
    /// All four quality combo boxes use these strings, but each box gets its own new ComboBoxItem
    /// per string.
    /// </summary>
    static readonly string[] QualityLevels = ["Low", "Medium", "High", "Ultra"];

    /// <summary>
    /// These fields hold real controls only after InitializeComponent has run; null! only silences
    /// nullable warnings before then.
    /// </summary>
    ScrollViewer Scroller = null!;
    StackPanel Form = null!;
    TextBlock SectionNote = null!;
    Border DisplayCard = null!;
    ComboBox ResolutionBox = null!;
    Grid CustomResolutionRow = null!;
    TextBox CustomWidthBox = null!;
    TextBox CustomHeightBox = null!;
    ComboBox DisplayModeBox = null!;
    ComboBoxItem BorderlessItem = null!;
    ComboBox FpsBox = null!;
    ComboBox RefreshBox = null!;
    Slider FovSlider = null!;
    TextBlock FovValue = null!;
    CheckBox FovAutoCheck = null!;
    Grid SubtitleRow = null!;
    ComboBox SubtitleBox = null!;
    CheckBox VsyncCheck = null!;
    CheckBox FovAllModesCheck = null!;
    StackPanel HudPanel = null!;
    CheckBox HudCheck = null!;
    StackPanel DxvkPanel = null!;
    CheckBox DxvkCheck = null!;
    TextBlock DxvkText = null!;
    Border GraphicsCard = null!;
    ComboBox AaBox = null!;
    ComboBox AnisotropyBox = null!;
    ComboBox GraphicsQualityBox = null!;
    ComboBox ShadowQualityBox = null!;
    ComboBox TextureQualityBox = null!;
    ComboBox FoliageQualityBox = null!;
    ComboBox DriveTypeBox = null!;
    CheckBox AmbientOcclusionCheck = null!;
    CheckBox MotionBlurCheck = null!;
    CheckBox DepthOfFieldCheck = null!;
    CheckBox BloomCheck = null!;
    CheckBox LensFlaresCheck = null!;
    CheckBox LightShaftsCheck = null!;
    CheckBox DistortionCheck = null!;
    CheckBox RadialBlurCheck = null!;
    CheckBox SubsurfaceCheck = null!;
    CheckBox SeparateTranslucencyCheck = null!;
    Border AudioCard = null!;
    Slider MasterSlider = null!;
    Slider MusicSlider = null!;
    Slider EffectsSlider = null!;
    Slider DialogueSlider = null!;
    ComboBox AudioChannelsBox = null!;
    CheckBox AudioFilterCheck = null!;
    ContentControl LauncherSettings = null!;
    Button ResetButton = null!;
    Button RevertButton = null!;
    Button ApplyButton = null!;
    TextBlock StatusText = null!;

    /// <summary>
    /// Named sets the element's Name and registers it in the local scope under that same name, so
    /// lookups by name find the same control the field holds.
    /// </summary>
    void InitializeComponent()
    {
        var names = new NameScope();
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            names.Register(name, element);
            return element;
        }

        // Display
        ResolutionBox = Named(new ComboBox(), "ResolutionBox");

        CustomWidthBox = Named(new TextBox { Width = 110, MaxLength = 5 }, "CustomWidthBox");
        AutomationProperties.SetName(CustomWidthBox, "Width");
        CustomHeightBox = Named(new TextBox { Width = 110, MaxLength = 5 }, "CustomHeightBox");
        AutomationProperties.SetName(CustomHeightBox, "Height");
        var customSize = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        customSize.Children.Add(CustomWidthBox);
        customSize.Children.Add(new TextBlock { Text = "x", VerticalAlignment = VerticalAlignment.Center });
        customSize.Children.Add(CustomHeightBox);
        CustomResolutionRow = Named(Row("Custom resolution", customSize), "CustomResolutionRow");
        CustomResolutionRow.IsVisible = false;

        BorderlessItem = Named(new ComboBoxItem { Content = "Borderless window" }, "BorderlessItem");
        ToolTip.SetShowOnDisabled(BorderlessItem, true);
        DisplayModeBox = Named(Combo("Fullscreen", "Windowed"), "DisplayModeBox");
        DisplayModeBox.Items.Add(BorderlessItem);

        FpsBox = Named(Combo("Unlimited", "30", "60", "75", "90", "120", "144", "165", "240"), "FpsBox");
        FpsBox.IsEditable = true;
        RefreshBox = Named(Combo("Default", "60", "75", "120", "144", "165", "240"), "RefreshBox");
        RefreshBox.IsEditable = true;

        FovSlider = Named(new Slider { Minimum = 50, Maximum = 130, Value = 80, TickFrequency = 1, IsSnapToTickEnabled = true }, "FovSlider");
        FovValue = Named(new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 14, 0),
        }, "FovValue");
        Grid.SetColumn(FovValue, 1);
        FovAutoCheck = Named(new CheckBox { Content = "Automatic" }, "FovAutoCheck");
        Grid.SetColumn(FovAutoCheck, 2);
        var fov = new Grid { ColumnDefinitions = new ColumnDefinitions("*,48,Auto") };
        fov.Children.Add(FovSlider);
        fov.Children.Add(FovValue);
        fov.Children.Add(FovAutoCheck);

        SubtitleBox = Named(Combo("Big (recommended for PC)", "Normal (handhelds)", "Original game font"), "SubtitleBox");
        AutomationProperties.SetName(SubtitleBox, "Subtitle size");
        SubtitleRow = Named(Row("Subtitle size", SubtitleBox), "SubtitleRow");

        VsyncCheck = Named(new CheckBox { Content = "Vertical sync (VSync)" }, "VsyncCheck");
        FovAllModesCheck = Named(new CheckBox { Content = "Apply FOV to every camera mode" }, "FovAllModesCheck");
        var displayToggles = new UniformGrid { Columns = 2 };
        displayToggles.Children.Add(VsyncCheck);
        displayToggles.Children.Add(FovAllModesCheck);

        HudCheck = Named(new CheckBox { Content = "HUD scaling (recommended)" }, "HudCheck");
        HudCheck.Click += Hud_Click;
        HudPanel = Named(new StackPanel { Margin = new Thickness(0, 8, 0, 0) }, "HudPanel");
        HudPanel.Children.Add(HudCheck);
        HudPanel.Children.Add(Muted("The HUD is drawn in fixed pixels for 720p. With scaling on, it keeps its size relative to the screen; off, it gets smaller as the resolution goes up."));

        DxvkCheck = Named(new CheckBox { Content = "Vulkan renderer (DXVK)" }, "DxvkCheck");
        DxvkCheck.Click += Dxvk_Click;
        DxvkText = Named(Muted("Runs the game's DirectX 9 through Vulkan, for modern graphics cards. Adds one file beside the game. The first minutes can stutter while shaders are prepared."), "DxvkText");
        DxvkPanel = Named(new StackPanel { Margin = new Thickness(0, 8, 0, 0) }, "DxvkPanel");
        DxvkPanel.Children.Add(DxvkCheck);
        DxvkPanel.Children.Add(DxvkText);

        var display = new StackPanel();
        display.Children.Add(Heading("DISPLAY"));
        display.Children.Add(Row("Resolution", ResolutionBox));
        display.Children.Add(CustomResolutionRow);
        display.Children.Add(Row("Display mode", DisplayModeBox));
        display.Children.Add(Row("Frame rate limit", FpsBox));
        display.Children.Add(Row("Fullscreen refresh rate", RefreshBox));
        display.Children.Add(Row("Field of view", fov));
        display.Children.Add(SubtitleRow);
        display.Children.Add(displayToggles);
        display.Children.Add(HudPanel);
        display.Children.Add(DxvkPanel);
        DisplayCard = Named(Card(display), "DisplayCard");

        // Graphics
        AaBox = Named(Combo("Off", "MSAA 2x", "MSAA 4x"), "AaBox");
        AnisotropyBox = Named(Combo("1x", "2x", "4x", "8x", "16x"), "AnisotropyBox");
        GraphicsQualityBox = Named(Combo(QualityLevels), "GraphicsQualityBox");
        ShadowQualityBox = Named(Combo(QualityLevels), "ShadowQualityBox");
        TextureQualityBox = Named(Combo(QualityLevels), "TextureQualityBox");
        FoliageQualityBox = Named(Combo(QualityLevels), "FoliageQualityBox");
        DriveTypeBox = Named(Combo("SSD / NVMe", "HDD"), "DriveTypeBox");

        AmbientOcclusionCheck = Named(new CheckBox { Content = "Ambient occlusion" }, "AmbientOcclusionCheck");
        MotionBlurCheck = Named(new CheckBox { Content = "Motion blur" }, "MotionBlurCheck");
        DepthOfFieldCheck = Named(new CheckBox { Content = "Depth of field" }, "DepthOfFieldCheck");
        BloomCheck = Named(new CheckBox { Content = "Bloom" }, "BloomCheck");
        LensFlaresCheck = Named(new CheckBox { Content = "Lens flares" }, "LensFlaresCheck");
        LightShaftsCheck = Named(new CheckBox { Content = "Light shafts" }, "LightShaftsCheck");
        DistortionCheck = Named(new CheckBox { Content = "Distortion" }, "DistortionCheck");
        RadialBlurCheck = Named(new CheckBox { Content = "Radial blur" }, "RadialBlurCheck");
        SubsurfaceCheck = Named(new CheckBox { Content = "Subsurface scattering" }, "SubsurfaceCheck");
        SeparateTranslucencyCheck = Named(new CheckBox { Content = "Separate translucency" }, "SeparateTranslucencyCheck");
        var effects = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
        effects.Children.AddRange(new Control[]
        {
            AmbientOcclusionCheck, MotionBlurCheck, DepthOfFieldCheck, BloomCheck, LensFlaresCheck,
            LightShaftsCheck, DistortionCheck, RadialBlurCheck, SubsurfaceCheck, SeparateTranslucencyCheck,
        });

        var graphics = new StackPanel();
        graphics.Children.Add(Heading("GRAPHICS"));
        graphics.Children.Add(Row("Anti-aliasing", AaBox));
        graphics.Children.Add(Row("Anisotropic filtering", AnisotropyBox));
        graphics.Children.Add(Row("Graphics detail", GraphicsQualityBox));
        graphics.Children.Add(Row("Shadows", ShadowQualityBox));
        graphics.Children.Add(Row("Textures", TextureQualityBox));
        graphics.Children.Add(Row("Foliage", FoliageQualityBox));
        graphics.Children.Add(Row("Game storage drive", DriveTypeBox));
        graphics.Children.Add(effects);
        GraphicsCard = Named(Card(graphics), "GraphicsCard");

        // Audio
        MasterSlider = Named(new Slider(), "MasterSlider");
        MusicSlider = Named(new Slider(), "MusicSlider");
        EffectsSlider = Named(new Slider(), "EffectsSlider");
        DialogueSlider = Named(new Slider(), "DialogueSlider");

        var volumeNote = Muted("These work on top of the volume sliders in the game's own Options menu.");
        volumeNote.Margin = new Thickness(0, 0, 0, 12);

        var channels64 = new ComboBoxItem { Content = "64 (fewer sounds cut off in big fights)" };
        ToolTip.SetShowOnDisabled(channels64, true);
        var channels128 = new ComboBoxItem { Content = "128" };
        ToolTip.SetShowOnDisabled(channels128, true);
        AudioChannelsBox = Named(Combo("32 (original)"), "AudioChannelsBox");
        AudioChannelsBox.Items.Add(channels64);
        AudioChannelsBox.Items.Add(channels128);

        AudioFilterCheck = Named(new CheckBox { Content = "Audio filter (muffled sound behind walls / under water)" }, "AudioFilterCheck");
        ToolTip.SetTip(AudioFilterCheck, "Turn off if sound randomly becomes muffled, underwater or far away.");

        var audio = new StackPanel();
        audio.Children.Add(Heading("AUDIO"));
        audio.Children.Add(VolumeRow("Master volume", MasterSlider));
        audio.Children.Add(VolumeRow("Music volume", MusicSlider));
        audio.Children.Add(VolumeRow("Effects volume", EffectsSlider));
        audio.Children.Add(VolumeRow("Dialogue volume", DialogueSlider));
        audio.Children.Add(volumeNote);
        audio.Children.Add(Row("Audio channels", AudioChannelsBox));
        audio.Children.Add(AudioFilterCheck);
        AudioCard = Named(Card(audio), "AudioCard");

        // Page
        SectionNote = Named(Muted("Restart the game after applying."), "SectionNote");
        SectionNote.Margin = new Thickness(0, 4, 0, 20);
        Form = Named(new StackPanel { Margin = new Thickness(32, 16, 32, 0) }, "Form");
        Form.Children.Add(SectionNote);
        Form.Children.Add(DisplayCard);
        Form.Children.Add(GraphicsCard);
        Form.Children.Add(AudioCard);

        LauncherSettings = Named(new ContentControl { Margin = new Thickness(32, 0, 32, 12) }, "LauncherSettings");

        var page = new StackPanel();
        page.Children.Add(Form);
        page.Children.Add(LauncherSettings);
        Scroller = Named(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page }, "Scroller");

        // Footer
        ResetButton = Named(new Button { Content = "Reset to Defaults" }, "ResetButton");
        ResetButton.Click += Reset_Click;
        RevertButton = Named(new Button { Content = "Revert settings", IsEnabled = false }, "RevertButton");
        RevertButton.Click += Revert_Click;
        ApplyButton = Named(new Button { Content = "Apply settings" }, "ApplyButton");
        ApplyButton.Classes.Add("primary");
        ApplyButton.Click += Apply_Click;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(16, 0, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Right);
        buttons.Children.Add(ResetButton);
        buttons.Children.Add(RevertButton);
        buttons.Children.Add(ApplyButton);

        StatusText = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "StatusText");
        StatusText.Classes.Add("status");

        var bar = new DockPanel();
        bar.Children.Add(buttons);
        bar.Children.Add(StatusText);

        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(32, 14, 32, 14),
            Child = bar,
        };
        Grid.SetRow(footer, 1);
        footer.Bind(Border.BackgroundProperty, footer.GetResourceObservable("SidebarBrush"));
        footer.Bind(Border.BorderBrushProperty, footer.GetResourceObservable("LineBrush"));

        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        root.Children.Add(Scroller);
        root.Children.Add(footer);
        Content = root;

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Puts the label in column 0 and the value in column 1. The default columns give a 240-pixel
    /// label column. VolumeRow passes a third column so its percent text fits.
    /// </summary>
    static Grid Row(string label, Control value, string columns = "240,*")
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        row.Classes.Add("row");
        var text = new TextBlock { Text = label };
        text.Classes.Add("label");
        row.Children.Add(text);
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Sets the slider to a 0–100 range that snaps to whole steps and starts at 100. The percent
    /// text is bound to the slider's Value with format "{0:0}%", so a value of 73 shows "73%".
    /// </summary>
    static Grid VolumeRow(string label, Slider slider)
    {
        slider.Minimum = 0;
        slider.Maximum = 100;
        slider.Value = 100;
        slider.TickFrequency = 1;
        slider.IsSnapToTickEnabled = true;
        AutomationProperties.SetName(slider, label);

        var percent = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(percent, 2);
        percent.Bind(TextBlock.TextProperty, new Binding("Value") { Source = slider, StringFormat = "{0:0}%" });

        var row = Row(label, slider, "240,*,56");
        row.Children.Add(percent);
        return row;
    }

    /// <summary>
    /// Each string becomes its own ComboBoxItem, in the given order. With no strings, the box is
    /// empty.
    /// </summary>
    static ComboBox Combo(params string[] items)
    {
        var box = new ComboBox();
        foreach (var item in items)
            box.Items.Add(new ComboBoxItem { Content = item });
        return box;
    }

    /// <summary>
    /// Card, Heading and Muted set no visual properties; the look comes only from the style class
    /// each one adds.
    /// </summary>
    static Border Card(Control body)
    {
        var card = new Border { Child = body };
        card.Classes.Add("card");
        return card;
    }

    static TextBlock Heading(string text)
    {
        var heading = new TextBlock { Text = text };
        heading.Classes.Add("h2");
        return heading;
    }

    static TextBlock Muted(string text)
    {
        var muted = new TextBlock { Text = text };
        muted.Classes.Add("muted");
        return muted;
    }
}
