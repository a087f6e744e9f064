/*
 * Builds the main window from an embedded XAML resource and runs it. The search box filters a
 * cached catalog of quests, items or priced market items, and choosing a row navigates to a route.
 * Each route is drawn into a flow document as a section intro, a wiki article or a price card.
 * Navigate and MoveHistory keep a capped back/forward list of routes, and SyncSection brings the
 * section, mode and catalog in line with whichever route becomes current. Catalog, wiki-search and
 * page loads each have a cancellation source that is renewed per request, so late responses from
 * older requests are dropped. Article images load lazily near the viewport, three at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrivoVex;

sealed class TarkovWindow : IDisposable
{
    /// <summary>
    /// Used for digit grouping in prices and counts, for the decimal separator in weights, and for
    /// month names in scan times.
    /// </summary>
    static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
    static readonly Brush Selected = ArticleView.Brush("#332847");
    /// <summary>
    /// ButtonBackground and ButtonBorder also frame the price cards in ShowMarket.
    /// </summary>
    static readonly Brush SelectedBorder = ArticleView.Brush("#736097"), ButtonBackground = ArticleView.Brush("#222230"), ButtonBorder = ArticleView.Brush("#333342");
    /// <summary>
    /// Maps a quest entry's trader id to the label shown in its row; a quest with no trader or an
    /// unlisted id is labelled with the generic quest word instead.
    /// </summary>
    static readonly Dictionary<string, string> Traders = new()
    {
        ["54cb50c76803fa8b248b4571"] = "Прапор", ["54cb57776803fa99248b456e"] = "Терапевт", ["579dc571d53a0658a154fbec"] = "Скупщик",
        ["58330581ace78e27b8b10cee"] = "Лыжник", ["5935c25fb3acc3127c3d8cd9"] = "Миротворец", ["5a7c2eca46aef81a7ca2145d"] = "Механик",
        ["5ac3b934156ae10c4430e83c"] = "Барахольщик", ["5c0647fdd443bc2504c2d371"] = "Егерь", ["638f541a29ffd1183d187f57"] = "Смотритель",
        ["6617beeaa9cfa777ca915b7c"] = "Реф",
    };

    public Window Window { get; }
    readonly TextBox search;
    readonly ListBox results;
    readonly TextBlock placeholder, status, resultsLabel, path;
    readonly Button back, forward, original, refresh, wikiSearch;
    readonly Button quests, items, market, regular, pve, season;
    readonly FlowDocumentScrollViewer reader;
    readonly ScrollViewer scroll;
    readonly StackPanel modes;
    readonly Sources sources = new();
    /// <summary>
    /// Keyed by CatalogKey, so the Items section and the Market section in regular mode share the
    /// single "items/regular" list and its fetch time.
    /// </summary>
    readonly Dictionary<string, CatalogCache> catalogs = new();
    /// <summary>
    /// Capped at 24 routes by Navigate; ShowCatalogEntry may replace the current slot in place.
    /// </summary>
    readonly List<Route> history = new();
    /// <summary>
    /// Debounce for typing: every text change restarts the timer, so ApplyFilter runs once, 120 ms
    /// after the last keystroke.
    /// </summary>
    readonly DispatcherTimer typing = new() { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Limits article image downloads and decodes to three running at once; the rest wait in
    /// LoadImage.
    /// </summary>
    readonly SemaphoreSlim imageSlots = new(3);
    CancellationTokenSource listRequest = new();
    CancellationTokenSource wikiSearchRequest = new();
    CancellationTokenSource pageRequest = new();
    /// <summary>
    /// -1 means the history is empty, in which case Current is null and both history buttons are
    /// disabled.
    /// </summary>
    int historyIndex = -1;
    Section section = Section.Quests;
    /// <summary>
    /// Remembered while other sections are shown; only Market routes and the market catalog read
    /// it.
    /// </summary>
    string mode = "regular";
    /// <summary>
    /// The article view now displayed, or null while a page loads or a non-article page is shown;
    /// Show's deferred callback compares against it to detect that a newer page replaced its own.
    /// </summary>
    ArticleView? article;
    /// <summary>
    /// Target of the Original button; Follow also compares its path to spot anchors that point into
    /// the current article.
    /// </summary>
    Uri? originalUrl;
    /// <summary>
    /// True while SetRows swaps rows or sets the selection in code, so SelectionChanged does not
    /// treat that as the user opening a row.
    /// </summary>
    bool updatingRows, closing;

    [STAThread]
    static void Main()
    {
        using var tarkov = new TarkovWindow();
        new Application().Run(tarkov.Window);
    }

    public TarkovWindow()
    {
        // The resource is required and the null-forgiving operator assumes it exists; the icon
        // below is optional and skipped when absent.
        using (var stream = typeof(TarkovWindow).Assembly.GetManifestResourceStream("Window.xaml")!)
            Window = (Window)XamlReader.Load(stream);
        search = Get<TextBox>("Search"); results = Get<ListBox>("Results"); placeholder = Get<TextBlock>("Placeholder");
        status = Get<TextBlock>("Status"); resultsLabel = Get<TextBlock>("ResultsLabel"); path = Get<TextBlock>("PathLabel");
        back = Get<Button>("Back"); forward = Get<Button>("Forward"); original = Get<Button>("Original"); refresh = Get<Button>("Refresh"); wikiSearch = Get<Button>("WikiSearch");
        quests = Get<Button>("Quests"); items = Get<Button>("Items"); market = Get<Button>("Market");
        regular = Get<Button>("Regular"); pve = Get<Button>("Pve"); season = Get<Button>("Season");
        reader = Get<FlowDocumentScrollViewer>("Reader"); scroll = Get<ScrollViewer>("ReadScroll"); modes = Get<StackPanel>("Modes");
        using (var icon = typeof(TarkovWindow).Assembly.GetManifestResourceStream("Tarkov.ico"))
            if (icon != null) Window.Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // The native handle exists only from SourceInitialized on, so the DWM call is made here
        // with an int value of 1; its result is ignored.
        Window.SourceInitialized += (_, _) => { int dark = 1; DwmSetWindowAttribute(new WindowInteropHelper(Window).Handle, 20, ref dark, 4); };
        // Task.Yield lets the loaded pass finish before the search box takes focus.
        Window.Loaded += async (_, _) => { SelectSection(Section.Quests); await Task.Yield(); search.Focus(); };
        Window.Closed += (_, _) => closing = true;
        Window.PreviewKeyDown += OnKey;
        quests.Click += (_, _) => SelectSection(Section.Quests);
        items.Click += (_, _) => SelectSection(Section.Items);
        market.Click += (_, _) => SelectSection(Section.Market);
        regular.Click += (_, _) => SelectMode("regular");
        pve.Click += (_, _) => SelectMode("pve");
        season.Click += (_, _) => SelectMode("pvp-season");
        back.Click += (_, _) => MoveHistory(-1);
        forward.Click += (_, _) => MoveHistory(1);
        original.Click += (_, _) => OpenExternal(originalUrl);
        refresh.Click += (_, _) => RefreshCurrent();
        wikiSearch.Click += (_, _) => SearchWiki();
        // Typing cancels any pending wiki search, so its results cannot replace rows for text that
        // has since changed.
        search.TextChanged += (_, _) => { wikiSearchRequest.Cancel(); UpdatePlaceholder(); typing.Stop(); typing.Start(); };
        typing.Tick += (_, _) => { typing.Stop(); ApplyFilter(); };
        results.SelectionChanged += (_, _) => { if (!updatingRows && results.SelectedItem != null) OpenRow((Row)results.SelectedItem); };
        scroll.ScrollChanged += (_, _) => LoadVisibleImages();
        // The reader's own scroll viewer takes every wheel turn without moving, so plain turns go to
        // the outer viewer that scrolls the page; Ctrl with the wheel still zooms the reader.
        reader.PreviewMouseWheel += (_, e) => { if (Keyboard.Modifiers == ModifierKeys.None) { scroll.ScrollToVerticalOffset(scroll.VerticalOffset - e.Delta); e.Handled = true; } };
        // Disables both history buttons until the first navigation.
        UpdateHistory();
    }

    T Get<T>(string name) where T : class => (T)Window.FindName(name);
    /// <summary>
    /// Example: Quests gives "tasks/regular", Items gives "items/regular", and Market in pve mode
    /// gives "items/pve"; LoadCatalog splits the key at '/' into the two arguments for the catalog
    /// request.
    /// </summary>
    string CatalogKey => section == Section.Quests ? "tasks/regular" : "items/" + ActiveMode;
    string ActiveMode => section == Section.Market ? mode : "regular";
    Route? Current => historyIndex >= 0 ? history[historyIndex] : null;

    void SelectSection(Section next)
    {
        // Clearing the text raises TextChanged, which restarts the debounce timer, so the second
        // Stop is what actually cancels it.
        section = next; typing.Stop(); search.Clear(); typing.Stop();
        modes.Visibility = next == Section.Market ? Visibility.Visible : Visibility.Collapsed;
        UpdatePlaceholder(); StyleNav();
        // The route's Section and Mode already match the fields, so SyncSection sees no change
        // here and LoadCatalog runs only once, on the next line.
        Navigate(new Route { Section = section, Mode = ActiveMode });
        LoadCatalog();
    }

    void SelectMode(string next)
    {
        if (next == mode) return;
        // The id of the open market item is kept so that, once the new mode's list arrives,
        // ShowCatalogEntry reopens the same item with that mode's prices.
        var selected = Current?.Section == Section.Market ? Current.Entry?.Id : null;
        mode = next; StyleNav(); Navigate(new Route { Section = Section.Market, Mode = mode }); LoadCatalog(selectId: selected);
    }

    void StyleNav()
    {
        StyleButton(quests, section == Section.Quests, true); StyleButton(items, section == Section.Items, true); StyleButton(market, section == Section.Market, true);
        StyleButton(regular, mode == "regular", false); StyleButton(pve, mode == "pve", false); StyleButton(season, mode == "pvp-season", false);
    }

    static void StyleButton(Button button, bool selected, bool nav)
    {
        // Section buttons are transparent when not selected, while mode buttons keep a visible
        // button background.
        button.Background = selected ? Selected : nav ? Brushes.Transparent : ButtonBackground;
        button.BorderBrush = selected ? SelectedBorder : nav ? Brushes.Transparent : ButtonBorder;
        button.Foreground = selected ? ArticleView.Accent : Brushes.WhiteSmoke;
    }

    /// <summary>
    /// Fire-and-forget loader. Renew cancels any catalog request still running, and the route and
    /// key captured next let the continuation detect that the user moved on while waiting.
    /// </summary>
    async void LoadCatalog(bool force = false, string? selectId = null)
    {
        var token = Renew(ref listRequest);
        var requestRoute = Current; var key = CatalogKey;
        // Filters whatever is cached right away, so rows appear, or empty, before any network
        // wait.
        catalogs.TryGetValue(key, out var cached); ApplyFilter(selectId);
        // Quest and item lists stay cached until a forced refresh; market lists expire after 10
        // minutes. Example: a market list fetched 12 minutes ago is fetched again, and its old
        // rows stay visible under "Обновляем список…" meanwhile.
        if (cached != null && !force && (section != Section.Market || DateTime.UtcNow - cached.Fetched < TimeSpan.FromMinutes(10))) { ShowCatalogEntry(cached.Entries, selectId); return; }
        resultsLabel.Text = cached == null ? "Загружаем список…" : "Обновляем список…";
        try
        {
            var parts = key.Split('/');
            var entries = await sources.Catalog(parts[0], parts[1], token);
            if (token.IsCancellationRequested || closing) return;
            catalogs[key] = new CatalogCache { Entries = entries, Fetched = DateTime.UtcNow };
            // Prefers the id of the entry now open, so the list selection follows the page rather
            // than the id passed in.
            ApplyFilter(Current?.Entry?.Id ?? selectId);
            // Only when no navigation happened during the fetch, so the fresh entry and its prices
            // replace the page the user is still viewing.
            if (ReferenceEquals(Current, requestRoute)) ShowCatalogEntry(entries, selectId);
            status.Text = "Данные загружены · Tarkov.dev";
        }
        catch (Exception)
        {
            if (token.IsCancellationRequested || closing) return;
            // On failure, cached rows stay on screen and the label says whether anything is
            // available at all.
            resultsLabel.Text = cached == null ? "Список недоступен. Нажмите «Обновить»." : "Нет связи. Показаны сохранённые данные.";
            status.Text = "Tarkov.dev недоступен";
        }
    }

    /// <summary>
    /// Replaces the current history slot instead of pushing a route, so refreshes and mode switches
    /// add no history entries.
    /// </summary>
    void ShowCatalogEntry(List<Entry> list, string? id)
    {
        if (id == null) return;
        var selected = list.FirstOrDefault(x => x.Id == id);
        // Also catches a missing id, since FirstOrDefault then returns null.
        if (selected?.Id != id) return;
        var replacement = new Route { Section = section, Mode = ActiveMode, Entry = selected };
        history[historyIndex] = replacement; Show(replacement);
    }

    void ApplyFilter(string? selectId = null)
    {
        var query = Entry.Normalize(search.Text.Trim());
        if (!catalogs.TryGetValue(CatalogKey, out var cache)) { SetRows(new(), null); return; }
        // Every word must appear in an entry's SearchText. With an empty query, Market lists only
        // items that are allowed on the flea market and have a positive last price; a non-empty
        // query in Market also shows banned items.
        var words = query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var matches = cache.Entries.Where(x => words.Length == 0 ? section != Section.Market || (!x.NoFlea && x.Last > 0) : words.All(x.SearchText.Contains));
        // OrderByDescending is stable, so entries of equal rank keep their catalog order.
        if (query.Length > 0) matches = matches.OrderByDescending(x => Rank(x, query));
        var rows = matches.Select(x => new Row { Entry = x, Name = x.Name, Detail = RowDetail(x) }).ToList();
        SetRows(rows, selectId);
        resultsLabel.Text = rows.Count == 0 ? "Ничего не найдено" : string.Format(Russian, "Найдено: {0:N0}", rows.Count);
    }

    /// <summary>
    /// Scores a filtered match: 3 for an exact normalized name or short name, 2 for a prefix of
    /// either, 1 when the whole query is a substring of SearchText, and 0 when only its separate
    /// words occur, so such an entry still lists but last.
    /// </summary>
    static int Rank(Entry entry, string query)
    {
        var name = Entry.Normalize(entry.Name); var shortName = Entry.Normalize(entry.ShortName);
        if (name == query || shortName == query) return 3;
        if (name.StartsWith(query, StringComparison.Ordinal) || shortName.StartsWith(query, StringComparison.Ordinal)) return 2;
        return entry.SearchText.Contains(query) ? 1 : 0;
    }

    /// <summary>
    /// Market rows show the last price or why there is none, quest rows the trader label, and item
    /// rows the short name or a generic item word.
    /// </summary>
    string RowDetail(Entry entry) => section == Section.Market
        ? (entry.NoFlea ? "Запрещён на барахолке" : entry.Last is > 0 ? Money(entry.Last) : "Нет данных о цене")
        : section == Section.Quests ? (entry.Trader != null && Traders.TryGetValue(entry.Trader, out var name) ? name : "Квест")
        : entry.ShortName != "" ? entry.ShortName : "Предмет";

    void SetRows(List<Row> rows, string? selectId)
    {
        updatingRows = true;
        results.ItemsSource = rows;
        // With a null selectId the new list starts with no selection.
        if (selectId != null) results.SelectedItem = rows.FirstOrDefault(x => x.Entry?.Id == selectId);
        updatingRows = false;
    }

    void UpdatePlaceholder()
    {
        placeholder.Text = section == Section.Quests ? "Название квеста" : "Название предмета";
        // Any character, whitespace included, hides the placeholder, but the wiki button needs
        // non-blank text and a non-Market section.
        placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        wikiSearch.Visibility = search.Text.Trim().Length > 0 && section != Section.Market ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Replaces the rows with matching wiki titles. The term is capped at 200 characters and the
    /// debounce is stopped so a late local filter does not overwrite the wiki rows.
    /// </summary>
    async void SearchWiki()
    {
        var query = search.Text.Trim();
        if (query.Length == 0 || section == Section.Market) return;
        var term = query.Length > 200 ? query.Substring(0, 200) : query;
        typing.Stop();
        var token = Renew(ref wikiSearchRequest);
        resultsLabel.Text = "Ищем в русской вики…";
        try
        {
            var titles = await sources.WikiSearch(term, token);
            // Results are dropped if the search text changed while the request ran.
            if (token.IsCancellationRequested || closing || search.Text.Trim() != query) return;
            SetRows(titles.Select(title => new Row { Name = title, Detail = "Русская вики" }).ToList(), null);
            resultsLabel.Text = titles.Length == 0 ? "В вики ничего не найдено" : "Результаты по всей вики";
        }
        catch (Exception)
        {
            if (token.IsCancellationRequested || closing) return;
            resultsLabel.Text = "Поиск в вики недоступен. Попробуйте ещё раз.";
        }
    }

    /// <summary>
    /// Catalog rows carry an Entry; wiki result rows only have a title, which is turned into a wiki
    /// URL route.
    /// </summary>
    void OpenRow(Row row) => Navigate(row.Entry != null
        ? new Route { Section = section, Mode = ActiveMode, Entry = row.Entry }
        : new Route { Section = section, Mode = ActiveMode, Wiki = Sources.WikiUrl(row.Name, true) });

    void RefreshCurrent()
    {
        var route = Current;
        // For a market item, its section and mode are restored first, then the forced reload
        // redraws it with fresh prices through ShowCatalogEntry; other routes force-reload the
        // list and redraw the current page.
        if (route?.Section == Section.Market && route.Entry != null)
        {
            if (section != Section.Market) SelectSection(Section.Market);
            mode = route.Mode; StyleNav(); LoadCatalog(true, route.Entry.Id);
        }
        else { LoadCatalog(true); if (route?.Wiki != null || route?.Entry != null) Show(route); }
    }

    void Navigate(Route route)
    {
        // Example: at index 5 of 10 routes, routes 6 to 9 are dropped and the new route becomes
        // index 6.
        if (historyIndex < history.Count - 1) history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
        history.Add(route);
        // Adding a 25th route drops the oldest, leaving the new one at index 23.
        const int keep = 24; if (history.Count > keep) history.RemoveAt(0);
        historyIndex = history.Count - 1;
        SyncSection(route); UpdateHistory(); Show(route);
    }

    void MoveHistory(int delta)
    {
        var next = historyIndex + delta;
        if (next < 0 || next >= history.Count) return;
        historyIndex = next; var route = history[next]; SyncSection(route); Show(route); UpdateHistory();
    }

    void SyncSection(Route route)
    {
        // A mode change counts only on Market routes, so leaving Market keeps the last mode chosen
        // there.
        var changed = section != route.Section || (route.Section == Section.Market && mode != route.Mode);
        section = route.Section;
        if (route.Section == Section.Market) mode = route.Mode;
        // The search is cleared and the catalog reloaded only on a real change, which avoids
        // refetching when a route stays in the same section.
        if (changed) { search.Clear(); typing.Stop(); modes.Visibility = section == Section.Market ? Visibility.Visible : Visibility.Collapsed; UpdatePlaceholder(); StyleNav(); LoadCatalog(); }
    }

    void UpdateHistory() { back.IsEnabled = historyIndex > 0; forward.IsEnabled = historyIndex >= 0 && historyIndex < history.Count - 1; }

    async void Show(Route route)
    {
        // Renewing the page token also cancels image loads for the previous article, because
        // LoadVisibleImages takes its token from pageRequest.
        var token = Renew(ref pageRequest);
        article = null; SetOriginal(null);
        path.Text = SectionName(route.Section) + (route.Section == Section.Market ? "  /  " + ModeName(route.Mode) : "");
        // Routes with neither an entry nor a wiki URL show the section intro; market item routes
        // are drawn right away from cached data.
        if (route.Entry == null && route.Wiki == null) { ShowIntro(route); return; }
        if (route.Section == Section.Market && route.Entry != null) { ShowMarket(route); return; }

        var doc = NewDocument();
        var title = route.Entry?.Name ?? Sources.TitleFromUrl(route.Wiki!.AbsoluteUri);
        doc.Blocks.Add(ArticleView.Heading(title, 33));
        if (route.Entry != null && route.Section == Section.Items) AddItemFacts(doc, route.Entry);
        var loading = Note("Загружаем статью…");
        // A placeholder page with the heading and a loading note appears at once, and Original
        // points at a wiki URL built from the title until the real page is known.
        doc.Blocks.Add(loading); Display(doc); path.Text += "  /  " + title; SetOriginal(route.Wiki ?? Sources.WikiUrl(title, true));
        try
        {
            // A wiki route loads its title from the Russian or English wiki according to its path;
            // an entry route lets FindArticle choose the article.
            var page = route.Wiki != null
                ? await sources.Article(title, route.Wiki.AbsolutePath.StartsWith("/ru/wiki/", StringComparison.Ordinal), token)
                : await sources.FindArticle(route.Entry, token);
            if (token.IsCancellationRequested || closing) return;
            if (page == null) { loading.Inlines.Clear(); loading.Inlines.Add("Статья по этому названию не найдена. Попробуйте поиск по всей вики."); return; }

            var articleDoc = NewDocument();
            articleDoc.Blocks.Add(ArticleView.Heading(page.Title, 33));
            if (!page.Original.AbsolutePath.StartsWith("/ru/wiki/", StringComparison.Ordinal))
                articleDoc.Blocks.Add(Note("Русская статья отсутствует. Открыта английская версия."));
            if (route.Entry != null && route.Section == Section.Items) AddItemFacts(articleDoc, route.Entry);
            var view = new ArticleView(page, Follow, route.Entry?.ImageUrl); view.AddTo(articleDoc); article = view; Display(articleDoc);
            SetOriginal(page.Original); path.Text = SectionName(route.Section) + "  /  " + page.Title;
            status.Text = "Escape from Tarkov Wiki · Fandom";
            // Runs at Loaded priority, after layout, so anchor positions and image bounds are
            // valid; it does nothing if another article has replaced this one.
            await Window.Dispatcher.InvokeAsync(() => { if (article != view) return;
                if (route.Wiki?.Fragment is { Length: > 1 } fragment) view.GoTo(fragment);
                LoadVisibleImages();
            }, DispatcherPriority.Loaded);
        }
        catch (Exception)
        {
            if (token.IsCancellationRequested || closing) return;
            loading.Inlines.Clear(); loading.Inlines.Add("Не удалось загрузить статью. Нажмите «Обновить», чтобы попробовать снова.");
            status.Text = "Вики недоступна";
        }
    }

    void ShowIntro(Route route)
    {
        var doc = NewDocument(); doc.Blocks.Add(ArticleView.Heading(SectionName(route.Section), 34));
        if (route.Section == Section.Quests)
        {
            doc.Blocks.Add(new Paragraph(new Run("Найдите квест по названию. Откройте статью, чтобы посмотреть цели, условия и прохождение.")));
            var p = new Paragraph { Margin = new Thickness(0, 16, 0, 0) };
            p.Inlines.Add(ArticleView.Link("Открыть главную русской вики →", Sources.WikiUrl(Sources.WikiHome, true), Follow, ArticleView.Accent));
            doc.Blocks.Add(p);
        }
        else if (route.Section == Section.Items) doc.Blocks.Add(new Paragraph(new Run("Введите название или сокращение предмета, чтобы открыть его характеристики и статью в вики.")));
        else { doc.Blocks.Add(new Paragraph(new Run("Выберите режим и найдите предмет по названию. В карточке показаны последний зафиксированный минимум и средняя цена за сутки."))); doc.Blocks.Add(Note("Источник цен: Tarkov.dev. В карточке указано время последнего замера.")); }
        Display(doc);
    }

    void ShowMarket(Route route)
    {
        // Draws price cards, scan time and item facts, plus a link that opens the same entry as an
        // Items route, which switches section through SyncSection.
        var item = route.Entry!; var doc = NewDocument(); doc.Blocks.Add(ArticleView.Heading(item.Name, 33));
        doc.Blocks.Add(Note("Барахолка · " + ModeName(route.Mode)));
        if (item.NoFlea) doc.Blocks.Add(new Paragraph(new Run("Предмет запрещён к продаже на барахолке.")));
        else
        {
            var grid = new Grid { Margin = new Thickness(0, 12, 0, 6) }; grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
            grid.Children.Add(PriceCard("Последний минимум", item.Last, 0));
            grid.Children.Add(PriceCard("Средняя за 24 часа", item.Average, 1));
            doc.Blocks.Add(new BlockUIContainer(grid));
            var scanned = item.LastScan.HasValue ? "Последний замер: " + item.LastScan.Value.LocalDateTime.ToString("dd MMM yyyy, HH:mm", Russian) + " (местное время)" : "Время последнего замера неизвестно";
            // Example: a scan 30 hours old gets the note that the data is more than a day old; a
            // missing scan time gets its own message.
            if (item.LastScan.HasValue && DateTimeOffset.UtcNow - item.LastScan.Value > TimeSpan.FromHours(24)) scanned += " · данные старше суток";
            doc.Blocks.Add(Note(scanned));
        }
        AddItemFacts(doc, item);
        var open = new Paragraph { Margin = new Thickness(0, 16, 0, 0) };
        var link = new Hyperlink(new Run("Открыть статью в вики →")) { Foreground = ArticleView.Accent };
        link.Click += (_, _) => Navigate(new Route { Section = Section.Items, Mode = "regular", Entry = item });
        open.Inlines.Add(link);
        doc.Blocks.Add(open);
        path.Text += "  /  " + item.Name;
        // Original links to the item's page on the price site only when the alias is non-empty;
        // otherwise it stays hidden, as Show cleared it.
        if (Uri.TryCreate("https://tarkov.dev/item/" + Uri.EscapeDataString(item.Alias), UriKind.Absolute, out var market) && item.Alias.Length > 0) SetOriginal(market);
        status.Text = "Источник цен · Tarkov.dev";
        Display(doc);
    }

    static Border PriceCard(string label, long? price, int col)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Foreground = ArticleView.Muted, FontSize = 13 });
        sp.Children.Add(new TextBlock { Text = Money(price), TextWrapping = TextWrapping.Wrap, Foreground = ArticleView.Mint, FontSize = 24, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
        // Each card keeps a 5-pixel gap on its inner side, giving 10 pixels between the two
        // columns.
        var border = new Border { Background = ButtonBackground, BorderBrush = ButtonBorder, BorderThickness = new(1), CornerRadius = new(8), Padding = new(12), Margin = new(col == 0 ? 0 : 5, 0, col == 0 ? 5 : 0, 0), Child = sp };
        Grid.SetColumn(border, col); return border;
    }

    static void AddItemFacts(FlowDocument doc, Entry entry)
    {
        var facts = new List<string>();
        if (entry.ShortName.Length > 0 && entry.ShortName != entry.Name) facts.Add(entry.ShortName);
        // Weights use up to three decimals with a Russian comma, so 0.5 becomes "0,5 кг"; the size
        // shows only when both sides are positive, as in "2 × 1 яч.".
        if (entry.Weight is > 0) facts.Add(entry.Weight.Value.ToString("0.###", Russian) + " кг");
        if (entry.Width > 0 && entry.Height > 0) facts.Add($"{entry.Width} × {entry.Height} яч.");
        if (facts.Count > 0) doc.Blocks.Add(Note(string.Join("   ·   ", facts)));
        if (entry.Description.Length > 0) doc.Blocks.Add(new Paragraph(new Run(entry.Description)));
    }

    void SetOriginal(Uri? uri) { originalUrl = uri; original.Visibility = uri == null ? Visibility.Collapsed : Visibility.Visible; }

    /// <summary>
    /// Handler for article links. URLs with no wiki title, or with a query string, open in the
    /// browser; an anchor into the current page scrolls there; file pages open externally; every
    /// other link becomes a new route in the current section.
    /// </summary>
    void Follow(Uri uri)
    {
        var title = Sources.TitleFromUrl(uri.AbsoluteUri);
        if (title == null || uri.Query.Length != 0) { OpenExternal(uri); return; }
        if (article != null && uri.Fragment.Length > 1 && originalUrl != null && uri.AbsolutePath == originalUrl.AbsolutePath)
        { article.GoTo(uri.Fragment); return; }
        if (title.StartsWith("File:", StringComparison.OrdinalIgnoreCase) || title.StartsWith("Файл:", StringComparison.OrdinalIgnoreCase)) { OpenExternal(uri); return; }
        Navigate(new Route { Section = section, Mode = ActiveMode, Wiki = uri });
    }

    void OpenExternal(Uri? uri)
    {
        // Only https links are handed to the shell; a Win32Exception from the shell becomes a
        // status message.
        if (uri == null || uri.Scheme != Uri.UriSchemeHttps) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            status.Text = "Windows не смог открыть ссылку в браузере";
        }
    }

    void LoadVisibleImages()
    {
        var view = article; if (view == null || closing || scroll.ViewportHeight < 1) return;
        var token = pageRequest.Token;
        // Walks backwards so RemoveAt does not shift pictures not yet checked; a removed picture
        // is never requested again.
        for (var i = view.Pictures.Count - 1; i >= 0; i--)
        {
            var picture = view.Pictures[i]; var image = picture.Control;
            if (!image.IsLoaded || !image.IsArrangeValid || !scroll.IsAncestorOf(image)) continue;
            var point = image.TransformToAncestor(scroll).Transform(new Point(0, 0));
            // Loads images inside a band from 200 px above to 260 px below the viewport. Example:
            // with a 700 px viewport, an image at Y 900 loads, while one at Y 1000 waits for more
            // scrolling.
            if (point.Y + image.Height < -200 || point.Y > scroll.ViewportHeight + 260) continue;
            view.Pictures.RemoveAt(i);
            LoadImage(picture, token);
        }
    }

    async void LoadImage(ArticleImage picture, CancellationToken token)
    {
        var image = picture.Control;
        try
        {
            // If cancelled while waiting, the exception reaches the outer catch without Release,
            // which is right since no slot was taken.
            await imageSlots.WaitAsync(token);
            try
            {
                // Decodes at twice the layout width, clamped to 24..1024 pixels; a 300 px image
                // decodes at 600, a 700 px one at 1024.
                var width = Math.Min(1024, Math.Max(24, (int)image.Width * 2));
                BitmapSource bitmap;
                try { bitmap = await GetImage(picture.Url, width, token); }
                catch (Exception) when (picture.Alternate != null && !token.IsCancellationRequested) { bitmap = await GetImage(picture.Alternate, width, token); image.ToolTip = "Изображение из Tarkov.dev"; }
                if (closing || token.IsCancellationRequested) return;
                image.Source = bitmap;
                image.Height = picture.DisplayHeight;
            }
            finally { imageSlots.Release(); }
        }
        catch (Exception)
        {
            if (token.IsCancellationRequested || closing) return;
            image.Visibility = Visibility.Collapsed;
            if (picture.Unavailable != null) picture.Unavailable.Visibility = Visibility.Visible;
        }
    }

    async Task<BitmapSource> GetImage(Uri uri, int width, CancellationToken token)
    {
        var bytes = await sources.Picture(uri, token);
        // Downloading happens on the caller, and decoding runs on the thread pool to keep the UI
        // responsive.
        return await Task.Run(() => DecodeImage(bytes, width), token);
    }

    public static BitmapSource DecodeImage(byte[] bytes, int width)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so disposing the stream at the end of the
        // method is fine; Freeze lets the UI thread use a bitmap built on a worker thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as SystemKey, so the history shortcuts test that property
        // instead of Key.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { search.Focus(); search.SelectAll(); }
        else if (e.Key == Key.F5) RefreshCurrent();
        else if (e.SystemKey == Key.Left && Keyboard.Modifiers == ModifierKeys.Alt) MoveHistory(-1);
        else if (e.SystemKey == Key.Right && Keyboard.Modifiers == ModifierKeys.Alt) MoveHistory(1);
        else if (search.IsKeyboardFocused && (e.Key == Key.Down || e.Key == Key.Return))
        {
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control) { SearchWiki(); e.Handled = true; return; }
            // Runs any pending debounce now, so Enter or Down works on rows that match the current
            // text.
            if (typing.IsEnabled) { typing.Stop(); ApplyFilter(); }
            if (results.Items.Count == 0) { e.Handled = true; return; }
            // Setting the first row opens it through SelectionChanged; a second Enter, with that
            // row already selected, raises no change event and so opens it directly.
            if (results.SelectedIndex == 0 && e.Key == Key.Return) OpenRow((Row)results.SelectedItem!);
            else results.SelectedIndex = 0;
            results.ScrollIntoView(results.SelectedItem);
            if (e.Key == Key.Down)
            {
                // UpdateLayout makes sure the first row's container exists before focus moves into
                // the list.
                results.UpdateLayout();
                if (results.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem item) item.Focus();
            }
        }
        else return;
        e.Handled = true;
    }

    static FlowDocument NewDocument() => new()
    {
        PagePadding = new(24, 21, 24, 28), MaxPageWidth = 920, FontFamily = new("Segoe UI"), FontSize = 15,
        TextAlignment = TextAlignment.Left, Foreground = Brushes.WhiteSmoke, ColumnWidth = double.PositiveInfinity,
    };

    void Display(FlowDocument doc) { reader.Document = doc; scroll.ScrollToTop(); }
    static Paragraph Note(string text) => new(new Run(text)) { FontSize = 13, Foreground = ArticleView.Muted, Margin = new(0, 4, 0, 8) };
    /// <summary>
    /// Null, zero or negative prices show as no data; 1234567 becomes "1 234 567 ₽" with Russian
    /// digit grouping.
    /// </summary>
    static string Money(long? price) => price is > 0 ? price.Value.ToString("N0", Russian) + " ₽" : "Нет данных";
    /// <summary>
    /// Any key other than "regular" or "pve" is shown as the seasonal mode.
    /// </summary>
    static string ModeName(string key) => key switch { "regular" => "PvP", "pve" => "PvE", _ => "Сезонный PvP" };
    static string SectionName(Section value) => value switch { Section.Items => "Предметы", Section.Quests => "Квесты", _ => "Барахолка" };

    static CancellationToken Renew(ref CancellationTokenSource source)
    {
        // Takes the field by ref, so the new source replaces it and later Renew or Dispose calls
        // act on the fresh one; tokens already handed to pending awaits stay cancelled.
        source.Cancel(); source.Dispose(); source = new(); return source.Token;
    }

    public void Dispose()
    {
        // Set first so async continuations still in flight see it and leave the UI untouched.
        closing = true;
        typing.Stop(); listRequest.Cancel(); wikiSearchRequest.Cancel(); pageRequest.Cancel();
        listRequest.Dispose(); wikiSearchRequest.Dispose(); pageRequest.Dispose(); sources.Dispose();
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}

enum Section { Quests, Items, Market }

/// <summary>
/// One history entry; routes are compared by reference.
/// </summary>
sealed class Route
{
    public Section Section { get; init; }
    public required string Mode { get; init; }
    public Entry? Entry { get; init; }
    public Uri? Wiki { get; init; }
}

/// <summary>
/// One row of the Results list; wiki search hits have no Entry.
/// </summary>
sealed class Row
{
    public Entry? Entry { get; init; }
    public required string Name { get; init; }
    public required string Detail { get; init; }
}

sealed class CatalogCache
{
    public required List<Entry> Entries { get; init; }
    public DateTime Fetched { get; init; }
}
