/*
 * Runs Sources against the stand-in of stubs/, which tests/run starts and reaches through
 * HTTPS_PROXY and SSL_CERT_FILE; STUB_DATA is the stand-in's data folder, where a few tests put
 * files of their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrivoVex;
using Xunit;

public class SourcesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own Sources,
    /// and Dispose releases it afterwards.
    /// </summary>
    readonly Sources sources = new Sources();
    static readonly CancellationToken None = CancellationToken.None;

    public void Dispose() { sources.Dispose(); }

    static string StubFile(string host, string path)
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("STUB_DATA")!, host, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        return file;
    }

    [Fact]
    public async Task QuestCatalogHasRussianNamesTradersAndWikiTitleFallback()
    {
        var quests = await sources.Catalog("tasks", "regular", None);
        // The order is checked as well as the names; the third quest keeps an English name.
        Assert.Equal(new[] { "Дебют", "Поставщик", "Shortage" }, quests.Select(x => x.Name));
        Assert.Equal("54cb50c76803fa8b248b4571", quests[0].Trader);
        Assert.Null(quests[2].Trader);
        Assert.Contains("shortage", quests[2].SearchText);
    }

    [Fact]
    public async Task ItemCatalogReadsPricesPerModeFlagsAndScanTimes()
    {
        var items = await sources.Catalog("items", "regular", None);
        Assert.Equal(new[] { "Армейский бинт", "Бинт", "Золотые часы Roler Submariner", "golden egg" }, items.Select(x => x.Name));
        var bandage = items[1];
        // A tuple compares several fields in one assertion, and a mismatch shows all of them.
        Assert.Equal(("Бинт", 4200L, 4650L, 0.05, 1), (bandage.ShortName, bandage.Last, bandage.Average, bandage.Weight, bandage.Width));
        Assert.StartsWith("Стерильный бинт", bandage.Description);
        // DateTimeOffset equality compares only the instant, so the next line checks separately
        // that the offset is UTC.
        Assert.Equal(new DateTimeOffset(2026, 12, 23, 20, 15, 0, TimeSpan.Zero), bandage.LastScan);
        Assert.Equal(TimeSpan.Zero, bandage.LastScan!.Value.Offset);
        var watch = items[2];
        Assert.True(watch.NoFlea);
        Assert.Null(watch.Last);
        Assert.Null(items[3].LastScan);
        Assert.Equal("", items[3].ShortName);
        // The same kind in another mode has its own prices: the same item costs 2900 in pve.
        Assert.Equal(2900, (await sources.Catalog("items", "pve", None)).Single(x => x.Name == "Бинт").Last);
        Assert.Equal(7800, (await sources.Catalog("items", "pvp-season", None)).Single().Last);
    }

    [Fact]
    public async Task CatalogWithoutItsKindIsASchemaError()
    {
        File.WriteAllText(StubFile("json.tarkov.dev", "test/items"), "{\"data\":{\"tasks\":{\"a\":{\"name\":\"544fb25a4bdc2dfb738b4567 Name\"}}}}");
        await Assert.ThrowsAsync<InvalidDataException>(() => sources.Catalog("items", "test", None));
    }

    [Fact]
    public async Task CatalogOfUnknownModeFails()
    {
        await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => sources.Catalog("items", "arena", None));
    }

    [Fact]
    public async Task WikiSearchFindsRussianTitles()
    {
        Assert.Contains("Бинт", await sources.WikiSearch("бинт", None));
        Assert.Empty(await sources.WikiSearch("ничегонет", None));
    }

    [Fact]
    public async Task FindArticleTriesRussianNameRussianLinkLanguageLinkThenEnglish()
    {
        var quests = await sources.Catalog("tasks", "regular", None);
        var items = await sources.Catalog("items", "regular", None);
        var named = await sources.FindArticle(items.Single(x => x.Name == "Бинт"), None);
        Assert.Equal("https://escapefromtarkov.fandom.com/ru/wiki/%D0%91%D0%B8%D0%BD%D1%82", named.Original.AbsoluteUri);
        Assert.NotNull(named.Revision);
        Assert.NotNull(named.Document.DocumentNode.SelectSingleNode("//table[@class='va-infobox']"));
        Assert.Equal("Поставщик (задание)", (await sources.FindArticle(quests.Single(x => x.Name == "Поставщик"), None)).Title);
        // The quest without a Russian name is still expected to land on the Russian article.
        Assert.Equal("Дефицит", (await sources.FindArticle(quests.Single(x => x.Name == "Shortage"), None)).Title);
        var english = await sources.FindArticle(items.Single(x => x.Name == "Армейский бинт"), None);
        Assert.Equal("https://escapefromtarkov.fandom.com/wiki/Army_bandage", english.Original.AbsoluteUri);
        Assert.Null(await sources.FindArticle(items.Single(x => x.NoFlea), None));
        Assert.Null(await sources.FindArticle(items.Single(x => x.Name == "golden egg"), None));
    }

    [Fact]
    public async Task ArticleFollowsRedirectAndIsNullWhenMissing()
    {
        var page = await sources.Article("Бинты", true, None);
        Assert.Equal("Бинт", page.Title);
        Assert.Null(await sources.Article("Нет такой статьи", true, None));
    }

    [Fact]
    public async Task PictureComesOnlyFromListedHosts()
    {
        var bytes = await sources.Picture(new Uri("https://assets.tarkov.dev/544fb25a4bdc2dfb738b4567-grid-image.png"), None);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes.Take(4));
        await Assert.ThrowsAsync<InvalidDataException>(() => sources.Picture(new Uri("https://example.com/a.png"), None));
        // A listed host on a port other than the default is refused with the same exception as an
        // unlisted host.
        await Assert.ThrowsAsync<InvalidDataException>(() => sources.Picture(new Uri("https://assets.tarkov.dev:8443/a.png"), None));
    }

    [Fact]
    public async Task BodyOverTheLimitIsRefused()
    {
        // 5 << 20 is 5,242,880, so this file is one byte over 5 MiB.
        File.WriteAllBytes(StubFile("assets.tarkov.dev", "too-large.png"), new byte[(5 << 20) + 1]);
        await Assert.ThrowsAsync<InvalidDataException>(() => sources.Picture(new Uri("https://assets.tarkov.dev/too-large.png"), None));
        var exact = new LimitedStream(new MemoryStream(new byte[100]), 100);
        // The first Read returns 100, which brings count to 100 and does not exceed the limit. The
        // second Read returns 0, so the sum is exactly 100.
        Assert.Equal(100, exact.Read(new byte[200], 0, 200) + exact.Read(new byte[200], 0, 200));
        var over = new LimitedStream(new MemoryStream(new byte[101]), 100);
        // The MemoryStream hands all 101 bytes to one Read, so count reaches 101 and that same
        // Read throws.
        Assert.Throws<InvalidDataException>(() => over.Read(new byte[200], 0, 200));
    }

    [Fact]
    public void NormalizeAndWikiTitles()
    {
        // Normalize lowercases, turns Ё into е, and turns both the em dash and the en dash into a
        // hyphen while keeping the spaces around them.
        Assert.Equal("елка - ель-ель", Entry.Normalize("Ёлка — Ель–Ель"));
        // A Russian title with spaces and brackets survives the round trip through WikiUrl and
        // TitleFromUrl.
        Assert.Equal("Поставщик (задание)", Sources.TitleFromUrl(Sources.WikiUrl("Поставщик (задание)", true).AbsoluteUri));
        Assert.Equal("https://escapefromtarkov.fandom.com/wiki/Some_Item", Sources.WikiUrl("Some Item", false).AbsoluteUri);
        // Each of these four is rejected: plain http, a foreign host, an empty title and a path
        // outside /wiki/.
        Assert.Null(Sources.TitleFromUrl("http://escapefromtarkov.fandom.com/wiki/Some_Item"));
        Assert.Null(Sources.TitleFromUrl("https://example.com/wiki/Some_Item"));
        Assert.Null(Sources.TitleFromUrl("https://escapefromtarkov.fandom.com/ru/wiki/"));
        Assert.Null(Sources.TitleFromUrl("https://escapefromtarkov.fandom.com/w/index.php"));
    }
}
