using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow
{
    /// <summary>Installs the parts of a replacement mod the user picks. The game's files aren't touched: each part gets its own
    /// folder under Modloader\Characters, and the loader reads every folder there. Returns how many parts were installed (0
    /// when none was chosen).</summary>
    private async Task<int> InstallReplacer(
        ReplaceScan scan,
        (GbMod Mod, GbFile File)? source,
        // When the mod was downloaded, the names of the parts its description replaces: those start out chosen.
        IReadOnlyCollection<string>? replacing)
    {
        if (game is null || library is null) return 0;
        // An install that can't fit the game says so up front and isn't offered at all when nothing would land.
        if (scan.Units.Count == 0)
        {
            await ShowMessage("Nothing to install",
                "This mod has no file the game can load from a mod folder." +
                (scan.Skipped.Count > 0 ? "\n\n" + string.Join("\n", scan.Skipped.Take(8)) : ""));
            return 0;
        }
        var picker = new ReplaceState { replacing = replacing!, scan = scan };
        var installed = picker.installed = library.Mods
            .Where(m => m.Replacement is { Enabled: true }).Select(m => m.Replacement!).Where(picker.IsNotReplaced).ToList();
        var boxes = new List<(ReplaceUnit Unit, CheckBox Box)>();
        var panel = new StackPanel { Spacing = 10, MaxWidth = 600 };
        panel.Children.Add(new TextBlock
        {
            Text = "These files take the place of the game's own models while the mod is on. The game's files aren't touched: " +
                   "the mod gets its own folder in Modloader\\Characters and can be turned off or removed any time.",
            TextWrapping = TextWrapping.Wrap, FontSize = 13, Opacity = 0.8
        });
        var list = new StackPanel { Spacing = 6 };
        var clashNote = new TextBlock { FontSize = 12, Foreground = WarningBrush, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var turnOff = new CheckBox
        {
            Content = "Turn off the installed mods that use the same files", FontSize = 13, IsChecked = true, IsVisible = false
        };
        var confirm = DialogButton("Install", Icons.Download, true);
        (picker.boxes, picker.clashNote, picker.turnOff, picker.confirm) = (boxes, clashNote, turnOff, confirm);
        foreach (var unit in scan.Units)
        {
            // When a download names the parts it replaces, those start checked; if none of the
            // scanned parts matches, the first is checked so the dialog never opens empty. Without
            // that list, a part starts checked only when it pairs with no part already listed, so
            // of parts that pair only the first is picked.
            bool paired = replacing is not null
                ? replacing.Contains(unit.Name, StringComparer.OrdinalIgnoreCase)
                  || (boxes.Count == 0 && !scan.Units.Any(u => replacing.Contains(u.Name, StringComparer.OrdinalIgnoreCase)))
                : !boxes.Any(b => UnitsPair(b.Unit, unit));
            var box = new CheckBox { IsChecked = paired, VerticalAlignment = VerticalAlignment.Center };
            var header = new StackPanel { Spacing = 1 };
            header.Children.Add(new TextBlock { Text = unit.Name, FontSize = 13.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            header.Children.Add(Text($"Replaces {unit.Summary}  ·  {unit.Files.Count} file{(unit.Files.Count == 1 ? "" : "s")}", 12, MutedBrush));
            box.Content = header;
            // Ticking a part unticks the ticked ones that share a file with it.
            box.IsCheckedChanged += new ReplaceBoxToggle { box = box, row = new UnitRow { picker = picker, unit = unit } }.OnCheckedChanged;
            boxes.Add((unit, box));
            list.Children.Add(box);
        }
        // The hint shows only when several parts exist and at least one isn't a pairing part,
        // since those are alternatives meant to be picked one at a time.
        if (scan.Units.Count > 1 && scan.Units.Any(picker.SharesFiles))
            panel.Children.Add(Text("Some parts are versions of the same costume: pick one of each.", 13, AccentHotBrush));
        panel.Children.Add(new ScrollViewer { Content = list, MaxHeight = 300 });
        panel.Children.Add(clashNote);
        panel.Children.Add(turnOff);
        // Lists at most six skipped entries and counts the rest, e.g. 10 skipped shows six and "…
        // and 4 more".
        if (scan.Skipped.Count > 0)
            panel.Children.Add(new TextBlock
            {
                Text = "Left out:\n" + string.Join("\n", scan.Skipped.Take(6)) +
                       (scan.Skipped.Count > 6 ? $"\n… and {scan.Skipped.Count - 6} more" : ""),
                FontSize = 12, Opacity = 0.6, TextWrapping = TextWrapping.Wrap
            });
        // Runs once before the dialog shows so the clash note and Install button reflect the
        // starting choices, not only later clicks.
        picker.UpdateConfirm();

        if (!await ShowDialog(source is { } s ? "Install " + s.Mod.Name : "Install Replacement Mod", panel, confirm)) return 0;
        var units = picker.units = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Unit).ToList();
        picker.keysChosen = units.SelectMany(u => u.Keys).ToHashSet();
        // The mods to turn off are those enabled when the dialog opened that share a file with the
        // chosen parts.
        var off = picker.off = turnOff.IsChecked == true ? installed.Where(picker.IsClashing).ToList() : new List<ReplaceMod>();
        // The field is copied before the background call so the install keeps using this game even
        // if the field changes while it runs.
        picker.game = game;
        // A null result means the install didn't finish, so no sources, previews or status are
        // recorded.
        if (await RunBusy("Installing…", picker.Install) is null) return 0;
        // Keep the downloaded mod's preview and note where each part was installed from.
        if (source is { } src)
        {
            // The preview is optional: a failed image download leaves it null and the install
            // still counts.
            byte[]? preview = null;
            if (src.Mod.Images.FirstOrDefault() is { } image)
                try { preview = await banana.Image(image.Medium); }
                catch (Exception) { }
            foreach (var unit in units)
            {
                // Each part is recorded on its own, so a file error on one part doesn't stop the
                // rest from getting their source and preview.
                try
                {
                    ModDownloads.Record(picker.game, unit.Name, unit.Name, src.Mod, src.File, "replace");
                    if (preview is not null) ReplaceMods.SavePreview(picker.game, unit.Name, preview);
                }
                catch (IOException) { }
            }
        }
        Refresh();
        // Points the selection at the first newly installed part by name; if none is found the
        // previous selection stays.
        selected = library?.Mods.FirstOrDefault(m => m.Replacement is { } r && units.Any(u => u.Name == r.Name)) ?? selected;
        RebuildInstalled();
        SetStatus($"Installed {string.Join(", ", units.Select(u => u.Name))} in Modloader\\Characters." +
            (off.Count > 0 ? $" Turned off: {string.Join(", ", off.Select(o => o.Name))}." : ""), SuccessBrush);
        return units.Count;
    }

    /// <summary>Two parts pair when they carry a file in common: the game can load only one of them.</summary>
    private static bool UnitsPair(ReplaceUnit a, ReplaceUnit b) => a.Keys.Intersect(b.Keys).Any();

    /// <summary>The row's check box and its menu: turns the mod on or off.</summary>
    private Task SetEnabledClicked(InstalledMod mod, bool enabled) => SetActive(mod, enabled);

    /// <summary>Turns an installed mod (a .rb2mod or a replacement) on or off from its row. Nothing is deleted.</summary>
    private async Task SetActive(InstalledMod mod, bool enabled)
    {
        if (game is null) return;
        // Copied for the background call, like in the install.
        var state = new EnableState { mod = mod, game = game, enabled = enabled };
        string? path = await RunBusy(enabled ? "Turning on…" : "Turning off…", state.Apply);
        // Refreshes even on failure so the cards show what's actually on disk.
        Refresh();
        if (path is null) return;
        // Enabling or disabling can move the folder, so the mod is found again by the returned
        // path.
        state.path = path;
        selected = library?.Mods.FirstOrDefault(state.IsAtPath) ?? selected;
        RebuildInstalled();
        SetStatus(enabled
            ? mod.Name + " is on." + (selected is { Replacement: not null } current && ClashesOf(current).Count > 0
                ? " It shares files with " + string.Join(", ", ClashesOf(current).Select(c => c.Other.Name)) + ": the game loads neither copy."
                : "")
            : $"{mod.Name} is off: the game doesn't load it (it waits in {(mod.Replacement is null ? "Mods\\Disabled" : "ModManager\\Disabled")}).", MutedBrush);
    }
}
