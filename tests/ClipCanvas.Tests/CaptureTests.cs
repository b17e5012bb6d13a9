/*
 * Exercises the main view model and its history services from outside. Clips go in through
 * CaptureText, and each test reads back the selection, grouped lists, counts and the JSON history
 * file on disk. Most tests build a fresh view model over a history file in a folder of its own, so
 * no history carries over between them. Static helpers of ClipboardRepository and
 * ClipboardClassifier are also called directly to pin down trimming, picture relinking,
 * classification and titles. Two tests run on the Avalonia UI thread because they touch a brush or
 * the command palette.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using ClipCanvas.Models;
using ClipCanvas.Services;

namespace ClipCanvas.Tests;

public class CaptureTests
{
    // Runs on the UI thread because the colour swatch is an Avalonia brush.
    [AvaloniaFact]
    public void CaptureText_ClassifiesPersistsSelectsAndListsTheClip()
    {
        var file = TestData.NewHistoryFile();
        var vm = TestData.NewViewModel(file);

        // The surrounding spaces are expected to be trimmed. The same link captured again below
        // without spaces then counts as the same clip, so the history ends with two items, not
        // three.
        vm.CaptureText("  https://example.com  ", "browser");
        vm.CaptureText("poznámka", "editor");
        vm.CaptureText("https://example.com", "browser");

        // The last capture is selected, and it is the repeated link: the assertions show it moved
        // back to the top instead of being added twice.
        var link = vm.SelectedItem!;
        Assert.Equal(ClipboardContentType.Link, link.Type);
        Assert.Equal("Odkazy", link.GroupName);
        // Newest first: the repeated link sits above the note, which was captured between its two
        // captures.
        Assert.Equal(["https://example.com", "poznámka"], vm.AllItems.Select(i => i.Content));
        Assert.Contains(vm.SidebarGroups, g => g.Key == "Odkazy" && g.Count == 1);
        Assert.Contains(vm.Groups.Single(g => g.Name == "Odkazy").Items, i => i.Content == "https://example.com");
        // The quick list holds the very same instance as the selection, not an equal copy.
        Assert.Same(link, vm.QuickItems[0]);

        // Reading the raw JSON checks the stored shape itself: camelCase names such as "type" and
        // "content", and the enum written as its name rather than a number.
        var saved = JsonNode.Parse(File.ReadAllText(file))!.AsArray();
        Assert.Equal(2, saved.Count);
        Assert.Equal("Link", (string?)saved[0]!["type"]);
        Assert.Equal("https://example.com", (string?)saved[0]!["content"]);

        // A capture while paused is dropped, so the count stays at 2.
        vm.IsCapturePaused = true;
        vm.CaptureText("while paused", "editor");
        Assert.Equal(2, vm.TotalCount);
        vm.IsCapturePaused = false;

        // A six-digit hex colour gets a solid brush of exactly that colour, while the Classify
        // theory below expects the short form "#fff" to stay Text.
        vm.CaptureText("#3366ff", "designer");
        Assert.True(vm.SelectedItem!.IsColor);
        Assert.Equal(Color.Parse("#3366ff"), ((ISolidColorBrush)vm.SelectedItem.SwatchBrush!).Color);
    }

    [Fact]
    public void HistoryFile_KeepsUnknownFieldsThroughTheNextSave()
    {
        var file = TestData.NewHistoryFile();
        // The entry carries futureField, which the model does not define. The capture that follows
        // forces a save, and the entry must come back with the nested value intact.
        File.WriteAllText(file, """
            [{ "id": "0f8fad5b-d9cb-469f-a165-70867728950e", "type": "Text", "content": "stará",
               "title": "stará", "groupName": "Texty", "capturedAt": "2024-01-02T03:04:05+00:00",
               "futureField": { "x": 42 } }]
            """);

        var vm = TestData.NewViewModel(file);
        vm.CaptureText("nová", "editor");

        var old = JsonNode.Parse(File.ReadAllText(file))!.AsArray().Single(n => (string?)n!["content"] == "stará")!;
        Assert.Equal(42, (int)old["futureField"]!["x"]!);
    }

    [Fact]
    public void HistoryFile_Unreadable_IsMovedAsideAndTheHistoryStartsEmpty()
    {
        var file = TestData.NewHistoryFile();
        var folder = Path.GetDirectoryName(file)!;
        // Not valid JSON, so loading cannot parse it.
        File.WriteAllText(file, "[{ broken");

        var vm = TestData.NewViewModel(file);

        Assert.Equal(0, vm.TotalCount);
        // Assert.Single also proves that exactly one backup was made, and the next line proves its
        // bytes were kept verbatim.
        var backup = Assert.Single(Directory.GetFiles(folder, "clipboard-items.corrupt-*.json"));
        Assert.Equal("[{ broken", File.ReadAllText(backup));

        // Once the old file is aside, saving starts a fresh history.
        vm.CaptureText("po obnově", "editor");
        Assert.Single(JsonNode.Parse(File.ReadAllText(file))!.AsArray());
    }

    [Fact]
    public void Trim_KeepsPinnedOnTopAndCapsPicturesSeparately()
    {
        var start = DateTimeOffset.Now;
        // MaxImages + 1 pictures, one minute apart, plus a text from a day earlier. The oldest
        // picture (index 0) is the one dropped, while the text survives although it is older than
        // every picture.
        var pictures = Enumerable.Range(0, ClipboardRepository.MaxImages + 1)
            .Select(i => new ClipboardItem { Type = ClipboardContentType.Image, Content = "p", CapturedAt = start.AddMinutes(i) })
            .ToList();
        var text = new ClipboardItem { Content = "text", CapturedAt = start.AddDays(-1) };

        var kept = ClipboardRepository.Trim([.. pictures, text]);

        Assert.Equal(ClipboardRepository.MaxImages, kept.Count(i => i.IsImage));
        Assert.DoesNotContain(pictures[0], kept);
        Assert.Contains(text, kept);

        // Pinned items come on top of the limit, so a full history of texts loses none to them.
        var pinned = new ClipboardItem { Content = "připnuto", IsPinned = true };
        var texts = Enumerable.Range(0, ClipboardRepository.MaxItems)
            .Select(i => new ClipboardItem { Content = $"text {i}", CapturedAt = start.AddMinutes(i) });
        // MaxItems texts plus one pinned item gives MaxItems + 1 survivors.
        Assert.Equal(ClipboardRepository.MaxItems + 1, ClipboardRepository.Trim([pinned, .. texts]).Count);
    }

    [Fact]
    public void RelinkPictures_LinksAnImageItemToItsFileWithTheSize()
    {
        var folder = TestData.NewFolder();
        var item = new ClipboardItem { Type = ClipboardContentType.Image, Content = "Obrázek", IsPinned = true, ImageHash = "abc" };
        var other = new ClipboardItem { Type = ClipboardContentType.Image, Content = "bez souboru" };
        // The file name is the item's Id in "N" format (32 hex digits, no hyphens), and the item
        // without such a file keeps ImageFile null.
        File.WriteAllBytes(Path.Combine(folder, $"{item.Id:N}.png"), ImageCodec.EncodePng(TestData.Picture(7, 3)));

        var items = ClipboardRepository.RelinkPictures([item, other], folder);

        Assert.Equal($"{item.Id:N}.png", items[0].ImageFile);
        // Width and height come from the PNG itself: 7 × 3.
        Assert.Equal((7, 3), (items[0].ImageWidth, items[0].ImageHeight));
        Assert.True(items[0].IsPinned);
        // The hash survives, so the same picture copied again finds this item.
        Assert.Equal("abc", items[0].ImageHash);
        Assert.Null(items[1].ImageFile);
    }

    [Theory]
    [InlineData("https://example.com/{id}", ClipboardContentType.Link)]
    [InlineData("jana@example.cz", ClipboardContentType.Identifier)]
    [InlineData("#fff", ClipboardContentType.Text)]
    [InlineData("git status", ClipboardContentType.Code)]
    [InlineData("if (x) { y(); }", ClipboardContentType.Code)]
    [InlineData("Ahoj, jak se máš?", ClipboardContentType.Text)]
    public void Classify_FirstMatchingRuleWins(string text, ClipboardContentType expected) =>
        Assert.Equal(expected, ClipboardClassifier.Classify(text));

    [Fact]
    public void CreateTitle_CollapsesWhitespaceAndCutsAt80()
    {
        // Runs of spaces, CR and LF collapse to one space, and the ends are trimmed.
        Assert.Equal("a b", ClipboardClassifier.CreateTitle(" a \r\n  b "));
        var title = ClipboardClassifier.CreateTitle(new string('x', 100));
        // 100 characters become 77 plus "...", which is 80 in total.
        Assert.Equal(new string('x', 77) + "...", title);
    }

    [Fact]
    public void Delete_SelectsTheNextItemAndUndoBringsItBack()
    {
        var vm = TestData.NewViewModel();
        vm.CaptureText("první", "a");
        vm.CaptureText("druhá", "a");
        vm.CaptureText("třetí", "a");
        // Items are newest first (třetí, druhá, první), so index 1 is the middle one.
        var middle = vm.AllItems[1];

        vm.Delete(middle);

        // After the middle is deleted, the item that followed it becomes the selection.
        Assert.Equal("první", vm.SelectedItem!.Content);
        Assert.DoesNotContain(middle, vm.AllItems);
        Assert.True(vm.CanUndoDelete);

        vm.UndoDeleteCommand.Execute(null);

        // Undo puts the item back at its old index and reselects the same instance.
        Assert.Equal(["třetí", "druhá", "první"], vm.AllItems.Select(i => i.Content));
        Assert.Same(middle, vm.SelectedItem);
    }

    [Fact]
    public void ClearHistory_KeepsPinnedItemsAndUndoRestoresTheRest()
    {
        var file = TestData.NewHistoryFile();
        var vm = TestData.NewViewModel(file);
        vm.CaptureText("jedna", "a");
        vm.CaptureText("dvě", "a");
        vm.CaptureText("tři", "a");
        vm.AllItems.Single(i => i.Content == "dvě").IsPinned = true;

        // Two unpinned items will be deleted and one pinned item stays.
        Assert.Equal("Smazat 2 položek? Připnuté (1) zůstanou.", vm.ClearConfirmText);
        vm.ClearHistoryCommand.Execute(null);

        Assert.Equal(["dvě"], vm.AllItems.Select(i => i.Content));
        // The clear is saved at once, leaving one entry on disk.
        Assert.Single(JsonNode.Parse(File.ReadAllText(file))!.AsArray());

        vm.UndoDeleteCommand.Execute(null);

        Assert.Equal(["tři", "dvě", "jedna"], vm.AllItems.Select(i => i.Content));
        // Undo restores the original newest-first order and saves again, so the file goes from 1
        // entry back to 3.
        Assert.Equal(3, JsonNode.Parse(File.ReadAllText(file))!.AsArray().Count);
    }

    [Fact]
    public void QuickItems_FollowTheSearchAndTheFooterCounts()
    {
        var vm = TestData.NewViewModel();
        vm.CaptureText("alfa", "a");
        vm.CaptureText("beta", "a");
        vm.CaptureText("gama", "a");
        var changed = new List<string?>();
        // Subscribed after the captures, so only notifications caused by the search are recorded.
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        vm.SearchQuery = "bet";

        Assert.Equal(["beta"], vm.QuickItems.Select(i => i.Content));
        // Filtered count, then total: one of three items matches "bet".
        Assert.Equal("1 z 3", vm.QuickFooterText);
        Assert.Contains(nameof(vm.QuickFooterText), changed);

        vm.ClearSearchCommand.Execute(null);
        Assert.Equal("3 z 3", vm.QuickFooterText);
    }

    [AvaloniaFact]
    public void Palette_RanksFiltersMovesAndRunsTheSelectedCommand()
    {
        var vm = TestData.NewViewModel();
        vm.CaptureText("atlas foto asi", "a");
        vm.CaptureText("xx alfa", "a");
        vm.CaptureText("alfa beta", "a");
        vm.CaptureText("zzz", "a");
        var palette = vm.Palette;

        palette.Open();
        palette.Query = "alfa";

        var titles = palette.Items.Select(i => i.Title).ToList();
        Assert.True(palette.IsOpen);
        // The expected order is: starting with the query ("alfa beta"), then containing it later
        // ("xx alfa"), then holding its letters only in order, spread over words ("atlas foto
        // asi"). "zzz" does not match and is left out.
        Assert.InRange(titles.IndexOf("alfa beta"), 0, titles.IndexOf("xx alfa") - 1);
        Assert.InRange(titles.IndexOf("xx alfa"), 0, titles.IndexOf("atlas foto asi") - 1);
        Assert.DoesNotContain("zzz", titles);

        // Moves past either end clamp to the first or last item instead of wrapping.
        palette.MoveSelection(-5);
        Assert.Same(palette.Items[0], palette.SelectedItem);
        palette.MoveSelection(100);
        Assert.Same(palette.Items[^1], palette.SelectedItem);

        // The palette lists commands as well as clips. Running the matched theme command closes
        // the palette, sets the theme and writes it to the process-wide settings.json.
        palette.Query = "Motiv: tmavý";
        palette.RunSelected();

        Assert.False(palette.IsOpen);
        Assert.Equal("Dark", vm.Settings.Theme);
        Assert.Equal("Dark", JsonDocument.Parse(File.ReadAllText(DataPaths.SettingsFile)).RootElement.GetProperty("theme").GetString());
    }
}
