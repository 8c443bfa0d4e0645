/*
 * Builds the cheats screen: an optional card with a checkbox that switches the game's cheat
 * hotkeys on or off, followed by three read-only reference cards for hotkeys, console commands and
 * level events. The constructor reads the current hotkey state through CheatKeys.On. It adds the
 * card only when a game folder was passed and that state could be read. The checkbox's Click
 * handler, SetHotkeys, writes the new state back with CheatKeys.Set and reports the outcome in
 * hotkeyStatus. The reference cards come from static tuple tables drawn by Section, which turns
 * each row into key boxes beside a description, or into a group title when the first field starts
 * with #.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BriroVex;

// Cheats Gears of War 3 already has built in. The launcher does not add new ones;
// it only lists them and switches the cheat hotkeys on or off.
internal sealed class CheatsPage : UserControl
{
    // Null when no game is chosen.
    private readonly string? game;

    /// <summary>
    /// Created with the page, but only placed on screen when the saved hotkey state is readable.
    /// </summary>
    private readonly CheckBox hotkeys = new() { Content = L.T("Cheat hotkeys in the game") };
    /// <summary>
    /// Starts empty, so nothing shows under the switch until the first change succeeds or fails.
    /// </summary>
    private readonly TextBlock hotkeyStatus = InfoUi.Muted("");

    internal CheatsPage(string? gameDir = null)
    {
        // SetHotkeys relies on this being non-null; it can only run from the checkbox, which is
        // wired up only inside the null check below.
        game = gameDir;

        var stack = new StackPanel();

        // Without a game folder the switch card is skipped, but the three reference cards below
        // are still added.
        if (game != null)
        {
            // The switch only shows when the current state can be read.
            var saved = CheatKeys.On(game, GameRunner.DocumentsRoot(MultipatchBridge.Config));
            // A null result means the state could not be read, and the whole card is left out
            // rather than showing a guess.
            if (saved.HasValue)
            {
                hotkeys.IsChecked = saved.Value;
                // Click runs after the checkbox has already flipped, so SetHotkeys reads the new
                // value from IsChecked.
                hotkeys.Click += (_, _) => SetHotkeys();

                var note = InfoUi.Muted(L.T(
                    "Off keeps the keys below from doing anything in the game, so they cannot " +
                    "clash with your own controls. The console commands still work."));
                note.Margin = new Thickness(0, 6, 0, 0);
                hotkeyStatus.Margin = new Thickness(0, 6, 0, 0);
                stack.Children.Add(new Border
                {
                    Child = new StackPanel
                    {
                        Children =
                        {
                            InfoUi.Heading(L.T("CHEAT HOTKEYS")),
                            hotkeys,
                            note,
                            hotkeyStatus
                        }
                    },
                    Classes = { "card" }
                });
            }
        }
        // The three reference sections are always added, in this order, below the optional switch
        // card.
        stack.Children.Add(Section("HOTKEYS IN THE GAME",
            "Press the key during a mission. Most cheats show a message on the screen.",
            Hotkeys));
        stack.Children.Add(Section("CONSOLE COMMANDS",
            "Open the console with the tilde key (~), type the command and press Enter. " +
            "They are meant for the campaign on your own PC, or as the co-op host.", Commands));
        stack.Children.Add(Section("LEVEL EVENTS AND CHECKPOINT JUMPS",
            "Type ce <name> in the console while that map is loaded. They are developer " +
            "test events, so the result can differ from the normal game. A jump moves the " +
            "story forward: save before you use it.", Events));

        // The whole stack becomes the page content under one title.
        Content = InfoUi.Titled(L.T("CHEATS"), stack);
    }

    // On failure the checkbox goes back to its old state.
    private void SetHotkeys()
    {
        // IsChecked is a nullable bool; comparing with true treats both false and null as off.
        var on = hotkeys.IsChecked == true;
        try
        {
            // The same documents root is used here as in the constructor's read, so the write
            // lands where the state was read from.
            CheatKeys.Set(game!, GameRunner.DocumentsRoot(MultipatchBridge.Config), on);
            // The status line is only set on success or failure, so it keeps the last outcome
            // until the next click.
            hotkeyStatus.Text = L.T(on ? "Cheat hotkeys are on." : "Cheat hotkeys are off.");
            // Only successful changes are tracked; a failure skips this line.
            Telemetry.Track("cheat_hotkeys", "enabled", on);
        }
        catch (Exception ex)
        {
            // Undoes the click's flip so the checkbox again matches the state that was left
            // unchanged.
            hotkeys.IsChecked = !on;
            // UserActionException failures are not logged as errors; every failure still shows its
            // message in the status line.
            if (ex is not UserActionException) LauncherDiagnostics.Error("Cheat hotkeys change failed", ex);
            hotkeyStatus.Text = L.T(ex.Message);
        }
    }

    // One key, as a little box with monospace text.
    private static Control KeyBox(string key)
    {
        // The text is selectable, so a user can copy a key or command straight from the page.
        var text = new SelectableTextBlock
        {
            Text = key,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // Bound to a resource observable instead of reading the brush once, so the colour tracks
        // the resource if it changes.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("AccentTextBrush"));
        var box = new Border
        {
            Child = text,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(7, 2),
            Margin = new Thickness(0, 0, 6, 3)
        };
        // Background and border use the same resource binding as the text colour.
        box.Bind(Border.BackgroundProperty, box.GetResourceObservable("FieldBrush"));
        box.Bind(Border.BorderBrushProperty, box.GetResourceObservable("LineHoverBrush"));
        return box;
    }

    /// <summary>
    /// Each row is a key field plus a description, or a # group title. The rows are turned into a
    /// card that stacks a heading, a help note and the rows.
    /// </summary>
    private static Control Section(string title, string note, (string Keys, string Description)[] rows)
    {
        var panel = new StackPanel();
        panel.Children.Add(InfoUi.Heading(title));
        var help = InfoUi.Muted(note);
        // The bottom margin separates the help note from the first row.
        help.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(help);

        // The row tables use Keys or Command as the first tuple name; both are strings, so all
        // three tables fit this parameter.
        foreach (var (keysField, what) in rows)
        {
            // The row is two columns: a fixed width column for the key box (so
            // the descriptions line up) and the description beside it.
            if (keysField.StartsWith('#'))
            {
                // A # row becomes a bold group title, with the # cut off by the range. "#Weapon
                // keys" shows as "Weapon keys", and the row's description is ignored.
                panel.Children.Add(new TextBlock
                {
                    Text = L.T(keysField[1..]),
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 14,
                    Margin = new Thickness(0, 10, 0, 6)
                });
                // Skips the two-column layout for title rows.
                continue;
            }
            // A WrapPanel lets several key boxes wrap inside the 270-wide key column instead of
            // pushing into the description.
            var keys = new WrapPanel();
            // Only " / " splits, so "Shift+P / Alt+P / Ctrl+P" gives three boxes while "F1 F2 F3
            // F4 F5" and "Num 0 .. Num 3" each stay one box.
            foreach (var k in keysField.Split(" / ")) keys.Children.Add(KeyBox(k));
            var desc = InfoUi.Text(what, 13, FontWeight.Normal);
            desc.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(desc, 1);
            // Column 0 is a fixed 270 so descriptions line up across rows; the description takes
            // the rest. The keys panel has no column set, so it stays in column 0.
            panel.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("270,*"), Margin = new Thickness(0, 0, 0, 5), Children = { keys, desc } });
        }
        // Every section gets the same card style as the hotkey switch card.
        return new Border { Child = panel, Classes = { "card" } };
    }

    /// <summary>
    /// Rows are shown in table order; a # row starts a new group, and its empty description is
    /// never displayed.
    /// </summary>
    private static readonly (string Keys, string Description)[] Hotkeys =
    {
        // A # row is a group title, not a command.
        ("#Cheats and debug", ""),
        ("G", "God mode on / off (a message shows on screen)"),
        ("Ctrl+G", "Badass: super damage + god mode"),
        ("L", "Loaded: all weapons and full ammo"),
        ("K", "Kill enemies"),
        ("Ctrl+K", "Kill all AI"),
        ("I", "Invisible to the AI on / off"),
        ("J", "Fly mode"),
        ("Alt+J", "Ghost mode (fly through walls)"),
        ("Ctrl+J", "Walk: back to normal movement after Fly / Ghost"),
        ("O", "Slow motion x5"),
        ("Shift+O", "Slow motion x0.5"),
        ("Alt+O", "Fast motion x10"),
        ("Ctrl+O", "Normal speed"),
        ("P", "PlayersOnly: freezes the world, only players move"),
        ("Shift+P / Alt+P / Ctrl+P", "Show FPS / engine stats / D3D stats"),
        ("F10", "Server travel shortcut"),
        ("Z", "Toggle hand IK"),
        ("#Debug views", ""),
        ("U / Ctrl+U / Shift+U", "AI debug display / cycle AI forward / cycle AI back"),
        ("Ctrl+I / Alt+I", "Show AI paths / show cover points"),
        ("Ctrl+C", "Show collision"),
        ("N", "Show dynamic shadows on / off"),
        ("F1 F2 F3 F4 F5", "Wireframe / unlit / lit / detail lighting / shader complexity"),
        ("F9", "Screenshot"),
        ("Insert", "Free camera"),
        ("Delete / End", "Default camera / first person camera"),
        ("Page Down / Page Up", "Third person camera / fixed camera"),
        ("Home", "Fixed tracking camera"),
        ("Num + / Num -", "Free camera distance"),
        ("#Weapon keys", ""),
        ("5 6 7 8", "Frag / ink / smoke / incendiary grenade"),
        ("Num 0 .. Num 3", "Flamethrower / heavy minigun / heavy mortar / Locust assault rifle"),
        ("Num 4 .. Num 6", "Locust burst pistol / Locust pistol / sniper rifle"),
        ("Num 7 .. Num 9", "Boomshot / bow / Hammer of Dawn"),
        ("Ctrl+Num 0 .. Num 4", "Digger launcher / Retro Lancer / sawed-off shotgun / cleaver / heavy flail"),
    };

    /// <summary>
    /// Same row format as Hotkeys. The first field is console text, so " / " separates alternative
    /// commands into their own boxes.
    /// </summary>
    private static readonly (string Command, string Description)[] Commands =
    {
        ("#Player", ""),
        ("God", "God mode on / off"),
        ("Badass", "Super damage + god mode"),
        ("SuperDamage", "Damage multiplier x8"),
        ("UnlimitedHealth", "No health loss on / off"),
        ("UnlimitedAmmo / UnlimitedClips", "Infinite ammo / infinite clips"),
        ("Loaded", "All weapons and ammo"),
        ("Invis", "Invisible to the AI on / off"),
        ("Fly / Ghost / Walk", "Fly / ghost (no clip) / back to walking"),
        ("slomo <speed>", "Game speed, e.g. slomo 0.2 or slomo 3 (slomo 1 = normal)"),
        ("SpawnWeapon <class>", "Gives a weapon by class name, e.g. SpawnWeapon GearGame.GearWeap_Shotgun_SawedOff"),
        ("GiveWeapon <class>", "Same, another way to give the weapon to the player"),
        ("#Enemies and AI", ""),
        ("kill enemy / kill ai", "Kill enemies / all AI"),
        ("KillMyTarget", "Kills the pawn you aim at"),
        ("DBNOMyTarget", "Knocks the pawn you aim at down (DBNO)"),
        ("DebugAI [category]", "AI debug display (a category name is optional)"),
        ("ToggleFlocking", "Flocking on / off"),
        ("DebugHeadshots", "Headshot debug on / off"),
        ("#Game and levels", ""),
        ("open <map>", "Loads a map, e.g. open SP_Char_P"),
        ("servertravel <map>", "Same as F10 with a map name (map change for the host and clients)"),
        ("ce <event>", "Fires a level event in the loaded map (see below)"),
        ("HasChapterUnlock <n>", "Tells if chapter n is unlocked"),
        ("UnlockAllChapters", "Unlocks every chapter in Chapter Select and the Insane difficulty"),
        ("ShowDamage", "Damage numbers on / off"),
        ("FF", "Friendly fire state"),
        ("LaughTrack 1 / 0", "Laugh track on / off"),
        ("ShowProfileSettings", "Gore and mature language profile settings"),
        ("ScreenshotMode", "Hides the HUD for screenshots, call again to leave"),
        ("#Co-op", ""),
        ("open <ip>:7777", "Join a host on the LAN"),
        ("#Display", ""),
        ("stat fps / stat engine / stat d3d", "Frame rate and performance overlays (type again to hide)"),
        ("viewmode wireframe/unlit/lit", "Rendering mode"),
        ("show collision / show paths", "Collision and AI path debug views"),
    };

    /// <summary>
    /// Here the first field is a map name or a list of maps, and the description lists the events
    /// to pass to ce.
    /// </summary>
    private static readonly (string Command, string Description)[] Events =
    {
        ("#Checkpoint jumps", ""),
        ("SP_Char_P", "jump_01_checkpoint .. jump_11_tower1_return (tower 1, subway, tower 2, gondola)"),
        ("SP_Badlands_P", "jump_01_1stpatrol, jump_02_siegebeast, jump_03_gateapproach, jump_04_throughmaingate, jump_05_throughsidegate"),
        ("SP_Badlands2_P", "jump_01_tickercages .. jump_06_blimptower (jump_04_corpsermama = Mother Corpser)"),
        ("SP_Mercy_P", "jump1 .. jump11 (the Mercy chapter, in order)"),
        ("SP_Wreckage_P", "jump1 .. jump4, jumpCollect, jumpPrescott"),
        ("SP_Maelstrom2_01_S", "JumpToMaelstrom, JumpToArches, JumpToMines, JumpToTunnel, JumpToTurrets, JumpToChase"),
        ("SP_Maelstrom2_04_S", "JumpToTunnel, JumpToTurrets"),
        ("SP_Maelstrom_01_S", "JumpToFish, JumpToKelp"),
        ("SP_OldShipyard_P", "CHAPTER1, CHAPTER2 (Intro_P: CHAPTER1)"),
        ("#Other useful events", ""),
        ("SP_Char_P", "load_01_s .. load_tower_2_s load the sub levels of the chapter; stream_in_audio_level / stream_out_audio_level"),
        ("SP_Badlands2_P", "cine_tower, cine_transition2 (play the cinematics)"),
        ("SP_Ravens_P, SP_Ravens2_P", "firstfight, hangar, shakez, gogo (battle / flow triggers)"),
        ("SP_Azura_P, SP_Azura2_P", "gogo (start the next section)"),
        ("SP_Char_Tower_2_elevator_S", "enable_lift_ride, golift (starts the Tower 2 lift)"),
        ("SP_Char_05_S", "gotrain, holego, test_trainjumper, test_truck"),
        ("SP_Hanover_P / SP_Mercy_P", "cine_stranded / cine_townhall, cometopapa, prepshowdown"),
        ("SP_Badlands_xx_S, SP_Char_xx_S", "test_xx_S events spawn the section enemies (spawntest, test_bomb, test_14_S ...)"),
    };
}
