/*
 * Builds the game settings page. The constructor wires the controls and registers them with a
 * ChangeMarks tracker. It then loads the current values through MultipatchBridge and fills each
 * control from the returned Graphics object. Loading happens once at construction and again from
 * Reload, which compares a string snapshot of the response with the last one and refills only when
 * they differ. The tracker is captured after each fill, and its Dirty flag drives the revert
 * button. When no game directory is given or loading throws, the form and apply button are
 * disabled and an error status is shown.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
namespace BriroVex;

public partial class GameSettingsView : UserControl
{
   private readonly string gameDir;
   /// <summary>
   /// Snapshot string of the response that last filled the form. Reload compares against it, and
   /// null forces the next Reload to refill.
   /// </summary>
   private string loaded;
   private readonly ChangeMarks marks = new();
   /// <summary>
   /// Set by FillResolutions as WxH text for the primary screen size. It is null when no screen is
   /// reported.
   /// </summary>
   private string nativeResolution;
   /// <summary>
   /// The largest display mode matching the native size, or the native size itself. It is null when
   /// no screen is reported.
   /// </summary>
   private string largestResolution;
   private readonly CheckBox runShake;
   private readonly CheckBox hordeBeast;
   private readonly SettingsView languages;
   /// <summary>
   /// The parameterless form passes a null game directory, so it always ends in the disabled,
   /// unavailable state.
   /// </summary>
   public GameSettingsView() : this(null, null) { }
   public GameSettingsView(string gameDir, SettingsView launcherSettings)
   {
      InitializeComponent();
      LauncherSettings.Content = launcherSettings;
      // Without launcher settings these are new CheckBoxes that appear nowhere in the view, so
      // Fill can set them without null checks.
      runShake = launcherSettings?.RunShakeCheck ?? new CheckBox();
      hordeBeast = launcherSettings?.HordeBeastCheck ?? new CheckBox();
      L.Apply(this);
      this.gameDir = gameDir;
      languages = launcherSettings;
      // The third display mode entry is removed when Dxvk is not offered, which is why Fill checks
      // ItemCount before selecting index 2.
      if (!Dxvk.Offered) DisplayModeBox.Items.RemoveAt(2);
      DxvkPanel.IsVisible = Dxvk.Offered;
      // Only Value changes refresh the label; other property changes on the slider are ignored.
      FovSlider.PropertyChanged += (_, change) => { if (change.Property == RangeBase.ValueProperty) UpdateFov(); };
      FovAutoCheck.IsCheckedChanged += (_, _) => { FovSlider.IsEnabled = FovAutoCheck.IsChecked != true; UpdateFov(); };
      ResolutionBox.SelectionChanged += (_, _) => ShowCustomResolution();
      Control[] tracked =
      {
         ResolutionBox, CustomWidthBox, CustomHeightBox,
         DisplayModeBox, FpsBox, RefreshBox, FovSlider,
         SubtitleBox, VsyncCheck, FovAllModesCheck,
         AaBox, AnisotropyBox, GraphicsQualityBox, ShadowQualityBox, TextureQualityBox, FoliageQualityBox, DriveTypeBox, AmbientOcclusionCheck,
         AudioChannelsBox, AudioFilterCheck, MasterSlider, MusicSlider, EffectsSlider, DialogueSlider,
      };
      foreach (var control in tracked) marks.Add(control);
      // The auto FOV check is registered with a second argument: the first TextBlock in the Grid
      // two levels above the slider.
      marks.Add(FovAutoCheck, (FovSlider.Parent!.Parent as Grid)?.Children.OfType<TextBlock>().First());
      foreach (var effect in Effects()) marks.Add(effect.Box);
      if (launcherSettings != null)
      {
         marks.Add(launcherSettings.GameLanguage);
         marks.Add(launcherSettings.CustomLanguage);
         marks.Add(runShake);
         marks.Add(hordeBeast);
      }
      // The revert button is enabled exactly while the tracker reports Dirty.
      marks.Changed += () => RevertButton.IsEnabled = marks.Dirty;
      // With no game directory everything is disabled and construction stops before any load, so
      // Reload later returns immediately.
      if (gameDir == null) { Fail(L.T("Game installation not found. Settings are unavailable.")); Form.IsEnabled = ApplyButton.IsEnabled = false; return; }
      try { LoadCurrent(); }
      catch (Exception ex) { LauncherDiagnostics.Error("Could not read Multipatch Game Settings", ex); Fail(L.T("Multipatch settings could not be read. See Diagnostics.")); Form.IsEnabled = ApplyButton.IsEnabled = false; }
   }
   internal void ShowSection(string section)
   {
      // Any section other than general shows the note. An unknown name also hides all three cards,
      // and the scroll position resets on every call.
      LauncherSettings.IsVisible = section == "general";
      SectionNote.IsVisible = section != "general";
      DisplayCard.IsVisible = section == "display";
      GraphicsCard.IsVisible = section == "graphics";
      AudioCard.IsVisible = section == "audio";
      Scroller.Offset = default;
   }
   /// <summary>
   /// With zero word Unlimited, 0 yields L.T("Unlimited") and 60 yields "60".
   /// </summary>
   private static string LimitText(int value, string zero) => value == 0 ? L.T(zero) : value.ToString(CultureInfo.InvariantCulture);
   private static int? LimitValue(string text, string zero)
   {
      // Either the L.T form or the raw zero word parses as 0. For example, " 144 " gives 144 and
      // "abc" gives null.
      string s = (text ?? "").Trim();
      if (s == L.T(zero) || s == zero) return 0;
      return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;
   }
   private void UpdateFov()
   {
      // Auto FOV blanks the label; otherwise the slider value is truncated, so 92.7 shows 92.
      FovValue.Text = FovAutoCheck.IsChecked == true ? "" : ((int)FovSlider.Value).ToString(CultureInfo.InvariantCulture);
   }
   /// <summary>
   /// Concatenates the Graphics JSON and the IsApplied flag. Missing parts concatenate as empty, so
   /// the result is never null.
   /// </summary>
   private static string Snapshot(JsonObject response) => response["Graphics"]?.ToJsonString() + response["Applied"]?["IsApplied"]?.ToJsonString();
   internal void Reload()
   {
      // Skips while the form is disabled, which covers both a missing directory and a failed first
      // load.
      if (gameDir == null || !Form.IsEnabled || !ApplyButton.IsEnabled) return;
      try
      {
         var response = MultipatchBridge.LoadSettingsFromMultipatch(gameDir);
         // An unchanged response returns early, leaving any unsaved edits in the controls
         // untouched.
         if (Snapshot(response) == loaded) return;
         LoadCurrent();
         StatusText.Classes.Remove("error");
      }
      catch (Exception ex)
      {
         LauncherDiagnostics.Error("Could not read Multipatch Game Settings", ex);
         // A null snapshot never equals a computed one, so the next successful Reload refills the
         // form.
         loaded = null;
         Fail(L.T("Multipatch settings could not be read. See Diagnostics."));
      }
   }
   internal void ReloadLauncher() => languages?.Reload();
   private void LoadCurrent()
   {
      JsonObject response = MultipatchBridge.LoadSettingsFromMultipatch(gameDir);
      loaded = Snapshot(response);
      // A missing Graphics object throws, sending the caller into its error path.
      var settings = response["Graphics"]?.AsObject() ?? throw new InvalidOperationException("Multipatch returned no graphics settings.");
      // Capture follows Fill, so it runs only after every control holds the loaded values.
      marks.Batch(() => Fill(settings));
      marks.Capture();
      // A false or missing IsApplied is logged with the whole Applied object and selects the
      // second status text.
      if (response["Applied"]?["IsApplied"]?.GetValue<bool>() != true) LauncherDiagnostics.Info("Settings differ from the files: " + response["Applied"]?.ToJsonString());
      StatusText.Text = response["Applied"]?["IsApplied"]?.GetValue<bool>() == true ? L.T("Saved values match the checked configuration files. Offline and Steam share these settings.") : L.T("Saved values differ from the checked configuration files. Apply rewrites them.");
   }
   private void Fill(JsonObject settings)
   {
      FillResolutions(GetString(settings, "Resolution", "native"));
      // Fullscreen false gives 1. Fullscreen with Borderless gives 2 only when that entry exists
      // and Dxvk is installed. Everything else gives 0.
      DisplayModeBox.SelectedIndex = !GetBool(settings, "Fullscreen", true) ? 1 : GetBool(settings, "Borderless", false) && DisplayModeBox.ItemCount > 2 && Dxvk.Installed(gameDir) ? 2 : 0;
      languages?.SelectGameLanguage(GetString(settings, "Language", "INT"));
      DxvkCheck.IsChecked = Dxvk.Installed(gameDir);
      UpdateBorderlessLock();
      SubtitleRow.IsVisible = MultipatchInstaller.Managed(gameDir);
      // An unknown subtitle size has index -1, which Math.Max turns into the first entry.
      SubtitleBox.SelectedIndex = Math.Max(0, Array.IndexOf(SubtitleSizes, GetString(settings, "SubtitleSize", "big")));
      HudPanel.IsVisible = MultipatchInstaller.CanSwitchHud(gameDir);
      if (HudPanel.IsVisible) HudCheck.IsChecked = MultipatchInstaller.UsesHudScaling(gameDir);
      hordeBeast.IsChecked = GetBool(settings, "HordeBeast", false);
      VsyncCheck.IsChecked = GetBool(settings, "VSync", false);
      FpsBox.Text = LimitText(GetInt(settings, "FpsLimit", 0), "Unlimited");
      RefreshBox.Text = LimitText(GetInt(settings, "RefreshRate", 0), "Default");
      int fov = GetInt(settings, "Fov", 0);
      FovAutoCheck.IsChecked = fov == 0;
      // A stored Fov of 0 means auto, so the slider parks at 80 and is disabled. Other values
      // clamp to 50..130, so 140 becomes 130.
      FovSlider.Value = fov == 0 ? 80 : Math.Clamp(fov, 50, 130);
      FovSlider.IsEnabled = fov != 0;
      UpdateFov();
      FovAllModesCheck.IsChecked = GetBool(settings, "FovAllModes", false);
      AaBox.SelectedIndex = GetString(settings, "AntiAliasing", "off") switch { "msaa2x" => 1, "msaa4x" => 2, _ => 0 };
      // Maps 1, 2, 4 and 8 to indexes 0 to 3; 16 and any other value select index 4.
      AnisotropyBox.SelectedIndex = GetInt(settings, "Anisotropy", 16) switch { 1 => 0, 2 => 1, 4 => 2, 8 => 3, _ => 4 };
      GraphicsQualityBox.SelectedIndex = QualityIndex(GetString(settings, "GraphicsQuality", "high"));
      ShadowQualityBox.SelectedIndex = QualityIndex(GetString(settings, "ShadowQuality", "high"));
      TextureQualityBox.SelectedIndex = QualityIndex(GetString(settings, "TextureQuality", "high"));
      FoliageQualityBox.SelectedIndex = QualityIndex(GetString(settings, "FoliageQuality", "high"));
      DriveTypeBox.SelectedIndex = GetString(settings, "DriveType", "ssd") == "hdd" ? 1 : 0;
      AmbientOcclusionCheck.IsChecked = GetBool(settings, "AmbientOcclusion", true);
      // Effects whose id appears in Disabled are unchecked; a missing list leaves every effect
      // checked.
      var disabled = settings["Disabled"] as JsonArray ?? [];
      foreach (var (id, check) in Effects())
         check.IsChecked = !disabled.Any(node => node?.GetValue<string>() == id);
      // 64 and 128 select indexes 1 and 2; 32 and anything else select 0.
      AudioChannelsBox.SelectedIndex = GetInt(settings, "AudioChannels", 32) switch { 64 => 1, 128 => 2, _ => 0 };
      AudioFilterCheck.IsChecked = GetBool(settings, "AudioFilter", true);
      MasterSlider.Value = GetInt(settings, "MasterVolume", 100);
      MusicSlider.Value = GetInt(settings, "MusicVolume", 100);
      EffectsSlider.Value = GetInt(settings, "EffectsVolume", 100);
      DialogueSlider.Value = GetInt(settings, "DialogueVolume", 100);
      // The stored flag is inverted: DisableRunShake true, the default, leaves the box unchecked.
      runShake.IsChecked = !GetBool(settings, "DisableRunShake", true);
      UpdateChannelLock();
   }
   private void FillResolutions(string stored)
   {
      // Native size comes from the primary screen, or the first screen when none is primary. With
      // no screens it stays null and no ceiling applies.
      var screens = SettingsEngine.Screens?.Invoke() ?? [];
      (int w, int h)? native = null;
      if (screens.Length != 0)
      {
         var s = screens.FirstOrDefault(s => s.Primary, screens[0]);
         native = (s.Right - s.Left, s.Bottom - s.Top);
      }
      nativeResolution = native is { } value ? Mode(value) : null;
      // Display modes of the primary display that match the native size; empty when native is
      // unknown.
      var primary = native is { } panel ? DisplayModes.Primary().Where(m => m.W == panel.w && m.H == panel.h).ToList() : [];
      largestResolution = primary.Count > 0 ? Mode(primary.MaxBy(m => (long)m.W * m.H)) : nativeResolution;
      // The ceiling is the parsed largest mode, or native when that string does not split into
      // exactly two parts.
      var ceiling = largestResolution?.Split('x') is [string w, string h] ? (int.Parse(w, CultureInfo.InvariantCulture), int.Parse(h, CultureInfo.InvariantCulture)) : native;
      // Common sizes above the ceiling are dropped; with a 2560x1440 ceiling, 3840x2160 is not
      // offered.
      var options = CommonResolutions
         .Where(r => !primary.Contains(r) && (ceiling is not { } c || r.W <= c.w && r.H <= c.h))
         .Concat(primary)
         .Distinct().ToList();
      // The native size is always offered, even when it is not among the common sizes.
      if (native is { } n && !options.Contains(n)) options.Add(n);
      string vendor = primary.Count > 0 || options.Any(r => native is { } panelSize && (r.W > panelSize.w || r.H > panelSize.h)) ? SystemInfo.Get().GpuVendor ?? "" : "";
      string upscale = vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "DSR"
         : vendor.Contains("AMD", StringComparison.OrdinalIgnoreCase) || vendor.Contains("Advanced Micro", StringComparison.OrdinalIgnoreCase) ? "VSR" : "DSR/VSR";
      var parsed = System.Text.RegularExpressions.Regex.Match(stored, @"^(\d{3,5})x(\d{3,5})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      // A stored WxH within the ceiling is kept and added if absent. One above it, such as
      // 3840x2160 on a 2560x1440 screen, falls back to native. A non-matching value falls back to
      // native, or to 1920x1080 with no screen.
      if (parsed.Success)
      {
         var saved = (w: int.Parse(parsed.Groups[1].Value, CultureInfo.InvariantCulture), h: int.Parse(parsed.Groups[2].Value, CultureInfo.InvariantCulture));
         if (ceiling == null || saved.w <= ceiling.Value.w && saved.h <= ceiling.Value.h)
         {
            if (!options.Contains(saved)) options.Add(saved);
            stored = Mode(saved);
         }
         else stored = Mode(native!.Value);
      }
      else stored = Mode(native ?? (1920, 1080));
      // Items sort by width then height with Custom last. The selection uses the same Mode text,
      // so it matches an item exactly.
      ResolutionBox.ItemsSource = options.OrderBy(r => r.W).ThenBy(r => r.H).Select(Mode).Append(L.T("Custom")).ToArray();
      ResolutionBox.SelectedItem = stored;
      string Mode((int W, int H) resolution) => resolution.W + "x" + resolution.H;
   }
   private static string Plain(string item)
   {
      // Keeps only the leading WxH, so "1920x1080 extra" becomes "1920x1080". Non-matching text
      // returns unchanged, and null returns empty.
      var match = System.Text.RegularExpressions.Regex.Match(item ?? "", @"^\d+x\d+");
      return match.Success ? match.Value : item ?? "";
   }
   private bool CustomResolution => ResolutionBox.SelectedItem as string == L.T("Custom");
}
