/*
 * Exercises the capture path end to end. Each test builds a CapturePipeline over three shared
 * parts: a PolicyGate with the default exclusions, an in-memory history repository backed by a
 * fresh LicenseGate, and a BlobStore in a temporary directory. It then feeds the pipeline
 * CaptureEvent values and inspects what the repository holds afterwards. Successful captures are
 * read back as the first item of ListRecent, and rejections are checked through the reason string
 * that TryCapture reports. The two theories at the end call ColorClassifier and LinkClassifier
 * directly, to pin down which whole-text inputs count as colours or links.
 */
using System.Buffers.Binary;
using Copier.Core.Capture;
using Copier.Core.Licensing;
using Copier.Core.Models;
using Copier.Core.Policy;
using Copier.Core.Storage;

namespace Copier.Core.Tests;

public class CaptureTests
{
    /// <summary>
    /// Builds only the first 33 bytes a reader needs to find image dimensions. These are a fixed
    /// 12-byte prefix, the IHDR tag at offset 12, then width and height as big-endian 32-bit
    /// integers at offsets 16 and 20; the trailing bytes stay zero. For example, PngHeader(40, 30)
    /// is stored as an Image item reported as 40 by 30.
    /// </summary>
    internal static byte[] PngHeader(int width, int height)
    {
        var png = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }.CopyTo(png, 0);
        "IHDR"u8.CopyTo(png.AsSpan(12));
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        return png;
    }

    /// <summary>
    /// Null limits leave CapturePipeline on its own defaults. The repository, policy and blob store
    /// are returned alongside it so tests can change exclusions or resolve blob paths on the very
    /// instances the pipeline uses.
    /// </summary>
    private static (CapturePipeline Pipeline, IHistoryRepository Repo, PolicyGate Policy, BlobStore Blobs) Create(TempDir dir, CaptureLimits? limits = null)
    {
        var repo = new InMemoryHistoryRepository(new LicenseGate());
        var policy = new PolicyGate(PolicyGate.DefaultExclusions);
        var blobs = new BlobStore(dir.File("blobs"));
        return (new CapturePipeline(policy, repo, blobs, limits), repo, policy, blobs);
    }

    /// <summary>
    /// Fails the test with the pipeline's rejection reason as the message, then takes index 0 of
    /// ListRecent. The callers give each event a later OccurredAtMs than the one before, so the
    /// newly stored item is the one read back.
    /// </summary>
    private static ClipItem Capture(CapturePipeline pipeline, IHistoryRepository repo, CaptureEvent e)
    {
        Assert.True(pipeline.TryCapture(e, out var reason), reason);
        return repo.ListRecent()[0];
    }

    [Fact]
    public void EachKindOfClipboardContentIsStoredWithItsType()
    {
        using var dir = new TempDir();
        var (pipeline, repo, _, blobs) = Create(dir);

        var text = Capture(pipeline, repo, new CaptureEvent { PlainText = "hello", SourceApp = "notepad", OccurredAtMs = 1 });
        Assert.Equal((ClipItemType.Text, "hello", "notepad"), (text.ItemType, text.PreviewText, text.SourceApp));
        // The stored content hash of a text item is exactly ContentHasher.HashText of the text.
        Assert.Equal(ContentHasher.HashText("hello"), text.ContentHash);

        var html = Capture(pipeline, repo, new CaptureEvent { PlainText = "Bold", Html = "<b>Bold</b>", OccurredAtMs = 2 });
        Assert.Equal((ClipItemType.Html, "<b>Bold</b>", "Bold"), (html.ItemType, html.Html, html.PlainText));

        // Markup alone still yields an Html item. Its plain text drops the tags, decodes the
        // entity and discards the script body, so the result is "Hi & there".
        var markupOnly = Capture(pipeline, repo, new CaptureEvent { Html = "<div>Hi &amp; <i>there</i><script>x()</script></div>", OccurredAtMs = 3 });
        Assert.Equal((ClipItemType.Html, "Hi & there"), (markupOnly.ItemType, markupOnly.PlainText));

        // Surrounding whitespace is trimmed before classification, so "  #0af " becomes a Color
        // item with PlainText "#0af" and only the IsColor flag. The short form is kept as typed
        // here.
        var color = Capture(pipeline, repo, new CaptureEvent { PlainText = "  #0af ", OccurredAtMs = 4 });
        Assert.Equal((ClipItemType.Color, "#0af", CaptureFlags.IsColor), (color.ItemType, color.PlainText, color.CaptureFlags));

        var link = Capture(pipeline, repo, new CaptureEvent { PlainText = "https://www.example.com/docs/page", OccurredAtMs = 5 });
        Assert.Equal((ClipItemType.Text, CaptureFlags.IsLink, "example.com", "example.com/docs/page"),
            (link.ItemType, link.CaptureFlags, link.LinkHost, link.PreviewText));

        var png = PngHeader(40, 30);
        var image = Capture(pipeline, repo, new CaptureEvent { ImagePngBytes = png, OccurredAtMs = 6 });
        Assert.Equal((ClipItemType.Image, 40, 30), (image.ItemType, image.ImageWidth, image.ImageHeight));
        // The PNG bytes land in the blob store unchanged, and the item's relative path resolves
        // through GetAbsolutePath.
        Assert.Equal(png, File.ReadAllBytes(blobs.GetAbsolutePath(image.ImageRelativePath!)));

        var file = dir.File("a.txt");
        File.WriteAllText(file, "content");
        // The blank path is dropped, leaving the file and the directory. The preview shows the
        // first name with the count 2, the file entry carries the hash of its content, and the
        // directory entry is marked IsDirectory.
        var files = Capture(pipeline, repo, new CaptureEvent { FilePaths = new[] { " ", file, dir.Path }, OccurredAtMs = 7 });
        Assert.Equal(ClipItemType.Files, files.ItemType);
        Assert.Equal("a.txt 等 2 项", files.PreviewText);
        Assert.Equal(ContentHasher.HashText("content"), files.FileEntries![0].ContentSha256);
        Assert.True(files.FileEntries[1].IsDirectory);

        // Seven distinct contents give seven items, so nothing was merged.
        Assert.Equal(7, repo.Count);
    }

    [Fact]
    public void PausedCaptureAndExcludedAppsStoreNothing()
    {
        using var dir = new TempDir();
        var (pipeline, repo, policy, _) = Create(dir);

        // A source on the default exclusion list and a paused gate are each refused before
        // storage, with different reasons.
        Assert.False(pipeline.TryCapture(new CaptureEvent { PlainText = "secret", SourceApp = "keepass" }, out var reason));
        Assert.Equal("source excluded", reason);

        policy.SetPaused(true);
        Assert.False(pipeline.TryCapture(new CaptureEvent { PlainText = "x", SourceApp = "notepad" }, out reason));
        Assert.Equal("paused", reason);
        policy.SetPaused(false);

        // Exclusion names are compared after trimming, dropping ".exe" and ignoring case. So "
        // KeePassXC.exe " returns false because it is already listed, while "Slack.EXE" is added
        // and then matches "slack". Removing "1password" lets "1Password" through.
        Assert.False(policy.AddExclusion(" KeePassXC.exe "));
        Assert.True(policy.AddExclusion("Slack.EXE"));
        Assert.True(policy.IsSourceExcluded("slack"));
        Assert.True(policy.RemoveExclusion("1password"));
        Assert.True(pipeline.TryCapture(new CaptureEvent { PlainText = "ok", SourceApp = "1Password" }, out _));
        policy.ResetToDefaults();
        Assert.Equal(PolicyGate.DefaultExclusions, policy.GetExclusions());
        // Only the "ok" capture was stored.
        Assert.Equal(1, repo.Count);
    }

    [Fact]
    public void ExclusionListFromSettingsIsPrunedAndSorted()
    {
        // The constructor applies the same normalising: blanks are dropped, ".exe" is removed and
        // text is trimmed. Case-insensitive duplicates collapse to the first spelling, so
        // "Alpha.exe" wins over "ALPHA", and the result is sorted.
        var policy = new PolicyGate(new[] { "zed", " ", "Alpha.exe", "ALPHA", "beta " });
        Assert.Equal(new[] { "Alpha", "beta", "zed" }, policy.GetExclusions());
    }

    [Fact]
    public void EmptyAndOversizedContentIsRejected()
    {
        using var dir = new TempDir();
        // Only MaxImageBytes is set; every other limit keeps its default.
        var (pipeline, repo, _, _) = Create(dir, new CaptureLimits { MaxImageBytes = 100 });

        Assert.False(pipeline.TryCapture(new CaptureEvent { PlainText = "  \n " }, out var reason));
        Assert.Equal("empty content", reason);
        // A header claiming 10000 by 7000 is refused even though the array holds only 33 bytes, so
        // dimensions are checked as well as size. Separately, 101 bytes exceed the 100-byte cap.
        // Whitespace-only text and all-blank path lists both count as empty.
        Assert.False(pipeline.TryCapture(new CaptureEvent { ImagePngBytes = PngHeader(10000, 7000) }, out reason));
        Assert.Equal("oversized image", reason);
        Assert.False(pipeline.TryCapture(new CaptureEvent { ImagePngBytes = new byte[101] }, out reason));
        Assert.Equal("oversized image", reason);
        Assert.False(pipeline.TryCapture(new CaptureEvent { FilePaths = new[] { " ", "" } }, out reason));
        Assert.Equal("empty content", reason);
        Assert.Equal(0, repo.Count);
    }

    [Fact]
    public void LongContentIsCutToTheLimitsAndFlagged()
    {
        using var dir = new TempDir();
        // With these limits, text keeps 10 characters, the preview keeps 4 plus an ellipsis, only
        // one file path is kept, and files over 4 bytes are not hashed.
        var (pipeline, repo, _, _) = Create(dir, new CaptureLimits { MaxPlainChars = 10, PreviewMaxChars = 4, MaxFilePaths = 1, MaxFileContentHashBytes = 4 });

        var text = Capture(pipeline, repo, new CaptureEvent { PlainText = "abcdefghijklmnop", OccurredAtMs = 1 });
        // The 16-character input keeps "abcdefghij", previews as "abcd…" and carries only
        // TruncatedText.
        Assert.Equal(("abcdefghij", "abcd…", CaptureFlags.TruncatedText), (text.PlainText, text.PreviewText, text.CaptureFlags));

        var big = dir.File("big.bin");
        File.WriteAllText(big, "0123456789");
        // MaxFilePaths = 1 keeps only the first path, which sets TruncatedFiles. That 10-byte file
        // exists and reports its size, but it is over the 4-byte hashing limit, so its hash is
        // null.
        var files = Capture(pipeline, repo, new CaptureEvent { FilePaths = new[] { big, dir.File("missing") }, OccurredAtMs = 2 });
        Assert.Equal(CaptureFlags.TruncatedFiles, files.CaptureFlags);
        var entry = Assert.Single(files.FileEntries!);
        Assert.Equal((true, 10L, (string?)null), (entry.ExistsAtCapture, entry.SizeBytes, entry.ContentSha256));
    }

    /// <summary>
    /// Hex codes are upper-cased, and four digits expand to eight. rgb and rgba convert to hex,
    /// with alpha 0.5 giving 0.5 × 255 = 127.5, rounded to 128 = 0x80. A channel of 256, rgba with
    /// three parts, five hex digits, or any surrounding words fail and leave meta null.
    /// </summary>
    [Theory]
    [InlineData("#ABCDEF", "#ABCDEF")]
    [InlineData("#abcd", "#AABBCCDD")]
    [InlineData("rgb(255, 0, 16)", "#FF0010")]
    [InlineData("rgba(0,0,0,0.5)", "#00000080")]
    [InlineData("rgb(256,0,0)", null)]
    [InlineData("rgba(1,2,3)", null)]
    [InlineData("#12345", null)]
    [InlineData("color #fff", null)]
    public void ColorTextIsRecognisedOnlyWhenWhole(string text, string? normalized)
    {
        Assert.Equal(normalized is not null, ColorClassifier.TryClassify(text, out var meta));
        Assert.Equal(normalized, meta?.Normalized);
    }

    [Theory]
    [InlineData("http://example.com", true)]
    [InlineData("www.example.org/x", true)]
    [InlineData("see https://example.com", false)]
    [InlineData("ftp://example.com/file", false)]
    [InlineData("https://localhost", false)]
    public void LinksAreRecognisedOnlyWhenTheWholeTextIsOneWebLink(string text, bool isLink) =>
        Assert.Equal(isLink, LinkClassifier.TryClassify(text, out _));
}
