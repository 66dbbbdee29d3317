using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using RB2ModCore;

namespace RB2ModManager;

public sealed partial class MainWindow : Window
{
    private Control Detail(InstalledMod mod)
    {
        StackPanel stack = new() { Spacing = 10 };

        // Picture is asked for a fixed width, then NaN clears it so the picture stretches to the
        // panel's width while keeping its height.
        Control picture = Picture(mod, 328, 340);
        picture.Width = double.NaN;
        stack.Children.Add(picture);

        stack.Children.Add(new TextBlock
        {
            Text = mod.Name,
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        if (UpdateFor(mod) is ModUpdate update)
        {
            stack.Children.Add(UpdateBanner(update));
        }

        if (mod.Info is { } metadata)
        {
            List<string> details = [];

            if (metadata.Author.Length > 0)
            {
                details.Add("by " + metadata.Author);
            }

            if (metadata.Version.Length > 0)
            {
                details.Add("version " + metadata.Version);
            }

            if (details.Count > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = string.Join("  ·  ", details),
                    FontSize = 13,
                    Opacity = 0.65,
                    Margin = new Thickness(0, -6, 0, 0),
                });
            }

            if (metadata.Description.Length > 0)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = metadata.Description,
                    FontSize = 13,
                    Opacity = 0.82,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
        }

        if (mod.Error is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "This file can't be used: " + mod.Error,
                Foreground = ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
            });
        }

        if (mod.Source == ModSource.Replace)
        {
            stack.Children.Add(ReplaceDetail(mod));
        }

        // Replace packages are left out here because ReplaceDetail above already shows the
        // game-replacing mod.
        foreach (PackageInfo package in mod.Packages.Where(p => p.Kind != "replace"))
        {
            StackPanel inner = new() { Spacing = 5 };

            if (package.Kind == "character")
            {
                Grid header = new();
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                // The ID is the whole point of this app, so it reads as a number, not as a
                // clause in a sentence.

                StackPanel titles = new() { Spacing = 1 };
                titles.Children.Add(new TextBlock
                {
                    Text = package.Name,
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                // A retail-edit renames the character the game already has, so the ID a
                // person would change in it is the character's own, not a packed one.

                titles.Children.Add(Text(
                    package.RetailEdit
                        ? $"Changes the game's character {package.Id}"
                        : $"{(package.Forms.Count == 1 ? "ID" : "IDs")} {CharacterIds.Span(package)}  ·  {package.Forms.Count} form{(package.Forms.Count == 1 ? "" : "s")}",
                    12, MutedBrush, false));
                header.Children.Add(titles);

                // "Change ID" names the number, not the action: at the size of this window
                // a button that said "Change…" read as renaming the character itself, which
                // is the one thing this does not do.

                if (mod.Source == ModSource.Package && !package.RetailEdit)
                {
                    Button change = SmallButton("Change ID", Icons.Edit, (_, _) => ChangeIdClicked(mod, package));
                    // Changing IDs or removing a mod is turned off while the game runs, as it has
                    // the files open; this panel is built again to pick up a change in that state.
                    change.IsEnabled = !gameRunning;
                    Grid.SetColumn(change, 1);
                    header.Children.Add(change);
                }

                inner.Children.Add(header);

                // The IDs the game calls each form shown, against the mod's own names for
                // them. Only when there is more than one: one form is one ID and the name
                // above says which character it is.
                if (package.Forms.Count > 1)
                {
                    StackPanel matrix = new() { Spacing = 1, Margin = new Thickness(0, 2, 0, 0) };
                    foreach (FormInfo form in package.Forms)
                    {
                        matrix.Children.Add(Text(
                            $"{form.Id}   {(form.Name.Length > 0 ? form.Name : "—")}{(form.Destinations.Count > 0 ? "   → " + string.Join(", ", form.Destinations) : "")}",
                            12, MutedBrush, false));
                    }
                    inner.Children.Add(matrix);
                }

                // What is wrong with the IDs this package takes, while the mod is in use.
                if (mod.Enabled)
                {
                    // Issues are matched by the mod itself and by package, so two installed copies
                    // of the same package each show only their own problems.
                    foreach (IdIssue issue in map
                        .Where(s => ReferenceEquals(s.Owner, mod) && s.Package == package)
                        .SelectMany(s => s.Issues))
                    {
                        inner.Children.Add(IssueLine(issue));
                    }
                }
            }
            else
            {
                inner.Children.Add(new TextBlock
                {
                    Text = package.Kind == "maps" ? "Stages" : "Game files",
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                });
                inner.Children.Add(Text(
                    package.Kind == "maps" ? "New stages for Stage Select." : "Replaces some of the game's files.",
                    12, MutedBrush, false));
            }

            stack.Children.Add(new Border
            {
                Child = inner,
                Padding = new Thickness(12, 10),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
            });
        }

        if (mod.Source == ModSource.WorkingFolder)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "A working folder of the Raging Blast Engine: the game reads it as it is. Change it (and its ID) in the Engine.",
                FontSize = 12,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // A mod that could not be understood still can be taken back off — and opening the
        // folder is how someone finds out what is inside.

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        buttons.Children.Add(SmallButton("Show in Folder", Icons.Folder, (_, _) => ShowInFolder(mod.Path)));

        // Only .rb2mod and game-replacing mods get Remove; an Engine folder belongs to the Engine
        // and is changed there.
        switch (mod.Source)
        {
            case ModSource.Package:
            case ModSource.Replace:
                {
                    Button remove = SmallButton("Remove", Icons.Trash, (_, _) => RemoveClicked(mod));
                    remove.IsEnabled = !gameRunning;
                    buttons.Children.Add(remove);
                    break;
                }
        }

        stack.Children.Add(buttons);

        return new Border
        {
            Background = PanelBrush,
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(0.65),
            CornerRadius = new CornerRadius(12),
            Child = new ScrollViewer
            {
                Content = new Border { Padding = new Thickness(16), Child = stack },
            },
        };
    }

    // ---- a mod's own picture ----

    // The gradient is also what shows around a mod's own picture.

    private static IBrush PictureBackground() => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(255, 58, 20, 22), 0),
            new GradientStop(Color.FromArgb(255, 20, 9, 13), 1),
        },
    };

    /// <summary>
    /// The warning icon wins over the kind of mod, so a file that cannot be used looks broken
    /// whatever its source.
    /// </summary>
    private Control PictureIcon(InstalledMod mod, double size) => IconPath(
        mod.Error is not null ? Icons.Warning : mod.Source == ModSource.WorkingFolder ? Icons.Folder : Icons.Puzzle,
        size,
        mod.Error is null ? new SolidColorBrush(Color.FromArgb(150, 255, 145, 91)) : ErrorBrush);

    // The whole picture, letterboxed: used where the image is wider than the space, so
    // cropping it would throw away the title of the mod it belongs to.

    private Control Picture(InstalledMod mod, double width, double height)
    {
        Border box = new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = PictureBackground(),
        };

        Bitmap? image = Preview(mod);

        // A missing preview falls back to an icon sized at a third of the shorter side, 105 for
        // the 328 by 340 detail picture.
        box.Child = image is null
            ? PictureIcon(mod, Math.Min(width, height) * 0.32)
            : new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(6) };

        if (box.Child is Avalonia.Controls.Shapes.Path icon)
        {
            icon.HorizontalAlignment = HorizontalAlignment.Center;
        }

        return box;
    }

    // A face on a square, cropped to fill it.

    private Control Face(InstalledMod mod, double size)
    {
        Border box = new()
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Background = PictureBackground(),
        };

        IImage? image = FaceOf(mod);

        box.Child = image is null
            ? PictureIcon(mod, size * 0.5)
            : new Image { Source = image, Stretch = Stretch.UniformToFill };

        if (box.Child is Avalonia.Controls.Shapes.Path icon)
        {
            icon.HorizontalAlignment = HorizontalAlignment.Center;
        }

        return box;
    }

    // The head of the mod's picture, cut out as a square where the picture has one, and
    // kept per file so it is only worked out once.

    private IImage? FaceOf(InstalledMod mod)
    {
        if (mod.Info?.Preview is not { } rendered)
        {
            return null;
        }

        // The key carries the picture's byte length and the file's write time, so a mod replaced
        // on disk gets a new crop instead of the old one; a missing file counts as time 0.
        string key = $"{mod.Path}|{rendered.Length}|{(File.Exists(mod.Path) ? File.GetLastWriteTimeUtc(mod.Path).Ticks : 0)}";

        if (faces.TryGetValue(key, out IImage? cached))
        {
            return cached;
        }

        try
        {
            // A failed crop is stored as null too, so a picture that cannot be decoded is tried
            // once and then shows the icon without throwing again.
            return faces[key] = FaceCrop(rendered);
        }
        catch (Exception)
        {
            return faces[key] = null;
        }
    }

    // The head is what is not transparent: the mask of these templates is the frame around
    // it. A 256 px copy is plenty to find it, and the square is cut from that copy.

    private static IImage? FaceCrop(byte[] bytes)
    {
        using MemoryStream stream = new(bytes);
        // Decoding straight to 256 px wide keeps the scan below cheap whatever size the mod's
        // picture is; every coordinate after this is in that copy, not the original.
        Bitmap whole = Bitmap.DecodeToWidth(stream, 256, BitmapInterpolationMode.HighQuality);

        int width = whole.PixelSize.Width;
        int height = whole.PixelSize.Height;

        // The alpha test reads every fourth byte as transparency, which only holds for 32-bit
        // pixels; any other format comes back whole, uncropped.
        if (whole.Format is PixelFormat format && format.BitsPerPixel != 32)
        {
            return whole;
        }

        // Four bytes a pixel with no padding, so a row starts at y * stride and a pixel's alpha is
        // its fourth byte.
        int stride = width * 4;
        byte[] pixels = new byte[stride * height];

        // CopyPixels writes through a raw pointer, so the array is pinned for the copy and the
        // handle freed even if the copy throws.
        GCHandle handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);

        try
        {
            whole.CopyPixels(new PixelRect(0, 0, width, height), handle.AddrOfPinnedObject(), pixels.Length, stride);
        }
        finally
        {
            handle.Free();
        }

        // Above 40 of 255 counts as solid, so faint edge shadows and anti-aliasing do not count as
        // part of the head.
        bool Solid(int x, int y) => pixels[y * stride + x * 4 + 3] > 40;

        int top = -1, bottom = -1;
        // Each row stops at its first solid pixel, and only every second column is tried: enough
        // to learn whether the row has anything in it, at half the work.
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x += 2)
            {
                if (Solid(x, y))
                {
                    if (top < 0)
                    {
                        top = y;
                    }

                    bottom = y;
                    break;
                }
            }
        }

        // Nothing solid anywhere means a fully transparent picture, with no head to find.
        if (top < 0)
        {
            return whole;
        }

        // A picture that is solid to every corner has no frame to find a head in.

        if (Solid(0, 0) && Solid(width - 1, 0) && Solid(0, height - 1) && Solid(width - 1, height - 1))
        {
            return whole;
        }

        // The head is taken as about a quarter of the solid height, never under 24 px and never
        // larger than the picture: solid rows 10 to 209 give 200 * 0.26 = 52 px.
        int size = Math.Clamp((int)((bottom - top + 1) * 0.26), 24, Math.Min(width, height));

        long sum = 0, count = 0;
        // The centre is averaged over the top band only, where the head is, so a wide body lower
        // down cannot pull it sideways.
        for (int y = top; y < Math.Min(height, top + size); y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (Solid(x, y))
                {
                    sum += x;
                    count++;
                }
            }
        }

        // With no solid pixel in the band the middle of the picture stands in.
        int center = count > 0 ? (int)(sum / count) : width / 2;

        // Both clamps keep the square inside the copy; the top starts a twelfth of the square
        // above the first solid row, 4 px for a 52 px square, so the crown is not cut flush.
        return new CroppedBitmap(whole, new PixelRect(
            Math.Clamp(center - size / 2, 0, width - size),
            Math.Clamp(top - size / 12, 0, height - size),
            size,
            size));
    }

    // Every other row, so a long list reads as one table instead of a wall of cards.

    private static IBrush RowBrush(int index) => index % 2 == 0
        ? Brushes.Transparent
        : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));

    private static Control IssueLine(IdIssue issue)
    {
        IBrush colour = issue.Level switch
        {
            IssueLevel.Warning => WarningBrush,
            IssueLevel.Error => ErrorBrush,
            _ => MutedBrush,
        };

        Grid line = new();
        line.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20)));
        line.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        Avalonia.Controls.Shapes.Path mark = IconPath(
            issue.Level == IssueLevel.Note ? Icons.Info : Icons.Warning,
            13, colour);
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 0, 0);
        line.Children.Add(mark);

        TextBlock words = new()
        {
            Text = issue.Text,
            FontSize = 12,
            Foreground = colour,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(words, 1);
        line.Children.Add(words);

        return line;
    }

    private async Task AddClicked()
    {
        // With no game found there is nowhere to install to, so the picker is never opened.
        if (game is null)
        {
            return;
        }

        IReadOnlyList<IStorageFile> chosen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a Raging Blast 2 mod",
            AllowMultiple = true,
            FileTypeFilter = [new FilePickerFileType("Raging Blast 2 mod") { Patterns = ["*.rb2mod", "*.zip", "*.7z", "*.rar"] }],
        });

        // Files with no local path, such as some sandboxed or remote picks, are dropped because
        // the installer works on paths.
        List<string> paths = [.. chosen.Select(file => file.TryGetLocalPath()).OfType<string>()];

        if (paths.Count > 0)
        {
            await InstallAny(paths);
        }
    }

    private async Task AddFolderClicked()
    {
        if (game is null)
        {
            return;
        }

        IReadOnlyList<IStorageFolder> chosen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Add a mod folder",
            AllowMultiple = true,
        });

        List<string> paths = [.. chosen.Select(folder => folder.TryGetLocalPath()).OfType<string>()];

        if (paths.Count > 0)
        {
            await InstallAny(paths);
        }
    }

    // Whatever is dropped or picked: the packages install together, every other file goes
    // in under a folder named after it, and each mod folder installs on its own.

    private async Task InstallAny(IReadOnlyList<string> paths)
    {
        // Folders are picked out first so a folder whose name ends in .rb2mod is installed as a
        // folder, not as a package.
        List<string> folders = [.. paths.Where(Directory.Exists)];
        List<string> packages = [.. paths.Except(folders).Where(p => p.EndsWith(".rb2mod", StringComparison.OrdinalIgnoreCase))];

        if (packages.Count > 0)
        {
            // Confirmed here, once, and not again per package: the count has to match
            // what is at stake.
            await InstallFiles(packages);
        }

        // Anything that is neither a folder nor a package, archives included, goes in under a
        // folder named after the file without its extension.
        foreach (string raw in paths.Except(folders).Except(packages))
        {
            await InstallArchive(raw, ReplaceMods.FolderName(Path.GetFileNameWithoutExtension(raw)));
        }

        foreach (string folder in folders)
        {
            await InstallFolder(folder);
        }
    }
}
