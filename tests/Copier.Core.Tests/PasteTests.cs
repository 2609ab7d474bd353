/*
 * Tests PastePipeline, which writes a history item through IClipboardWritePort, takes an optional
 * focus-restore result, and then triggers the paste through IPasteInjectPort. The shared Ports
 * fake records writes and counts injects, with switches that make either step fail. Each result
 * names the failed stage, a failure kind and an error code. A successful write arms a self-write
 * guard, and the matching clipboard change then consumes that guard.
 */
using Copier.Core.Capture;
using Copier.Core.Licensing;
using Copier.Core.Models;
using Copier.Core.Paste;
using Copier.Core.Policy;
using Copier.Core.Storage;

namespace Copier.Core.Tests;

public class PasteTests
{
    /// <summary>
    /// One object implements both ports, so a test can see the write and the inject for the same
    /// execution.
    /// </summary>
    private sealed class Ports : IClipboardWritePort, IPasteInjectPort
    {
        public bool WriteOk { get; set; } = true;
        public bool InjectOk { get; set; } = true;
        public List<ClipItem> Written { get; } = new();
        public int Injects { get; private set; }

        public bool TryWrite(ClipItem item, out string? error)
        {
            // Records the item before checking WriteOk, so Written counts attempts, including
            // failed ones.
            Written.Add(item);
            error = WriteOk ? null : "busy";
            return WriteOk;
        }

        public bool TryInject(out string? error)
        {
            Injects++;
            error = InjectOk ? null : "blocked";
            return InjectOk;
        }
    }

    private static (PastePipeline Pipeline, Ports Ports) Create()
    {
        var ports = new Ports();
        return (new PastePipeline(ports, ports), ports);
    }

    [Fact]
    public void ASuccessfulPasteWritesInjectsAndMutesItsOwnClipboardChange()
    {
        var (pipeline, ports) = Create();
        var item = Clips.Text("hello", 1);

        // Success hides the island after exactly one write and one inject, and it arms
        // SelfWriteGuard.
        var result = pipeline.Execute(item, FocusRestoreResult.Ok);

        Assert.True(result.Success);
        Assert.True(result.ShouldHideIsland);
        Assert.Same(item, Assert.Single(ports.Written));
        Assert.Equal(1, ports.Injects);
        Assert.True(pipeline.SelfWriteGuard);
        // Suppressing with the pasted item's hash succeeds once and disarms the guard.
        Assert.True(pipeline.SelfWrite.TrySuppress(7, item.ContentHash));
        Assert.False(pipeline.SelfWriteGuard);
    }

    [Fact]
    public void EmptyItemsAndClipboardFailuresStopBeforeTheInject()
    {
        var (pipeline, ports) = Create();
        // Empty text fails in Preparing with PF-EMPTY before any clipboard write.
        var empty = pipeline.Execute(Clips.Text("", 1));
        Assert.Equal((PasteStage.Preparing, PasteFailureKind.EmptyContent, "PF-EMPTY"), (empty.FailedAt!.Value, empty.FailureKind, empty.ErrorCode));
        Assert.Empty(ports.Written);

        ports.WriteOk = false;
        // A failed write stops at WritingClipboard. It keeps the island open, leaves the guard
        // unarmed and never injects.
        var write = pipeline.Execute(Clips.Text("x", 1));
        Assert.Equal((PasteStage.WritingClipboard, PasteFailureKind.ClipboardWriteFailed), (write.FailedAt!.Value, write.FailureKind));
        Assert.True(write.KeepIslandOpen);
        Assert.False(pipeline.SelfWriteGuard);
        Assert.Equal(0, ports.Injects);
    }

    [Fact]
    public void AnElevatedTargetSkipsTheInject()
    {
        var (pipeline, ports) = Create();
        // A focus failure marked ctrlVSkipped skips the inject, but the clipboard write has
        // already happened; the code is PF-ELEV.
        var result = pipeline.Execute(Clips.Text("x", 1), () => FocusRestoreResult.Failed(
            PasteFailureKind.ElevatedTarget, "UIPI", ctrlVSkipped: true));
        Assert.Equal((PasteFailureKind.ElevatedTarget, "PF-ELEV"), (result.FailureKind, result.ErrorCode));
        Assert.Equal(0, ports.Injects);
        Assert.Single(ports.Written);
    }

    [Fact]
    public void InjectFailuresAreNamedAfterTheFocusHint()
    {
        var (pipeline, ports) = Create();
        ports.InjectOk = false;
        // A failed inject reports InjectFailed unless the focus result names a kind, as
        // NoTargetWindow does here.
        Assert.Equal(PasteFailureKind.InjectFailed, pipeline.Execute(Clips.Text("x", 1), FocusRestoreResult.Ok).FailureKind);
        Assert.Equal(PasteFailureKind.NoTargetWindow, pipeline.Execute(Clips.Text("x", 1),
            () => FocusRestoreResult.Failed(PasteFailureKind.NoTargetWindow, "none")).FailureKind);

        ports.InjectOk = true;
        // RestoredWithNoInputFocus fails even when the inject works. A restored result that only
        // carries the same KindHint still succeeds.
        Assert.Equal(PasteFailureKind.NoInputFocus, pipeline.Execute(Clips.Text("x", 1),
            () => FocusRestoreResult.RestoredWithNoInputFocus("desktop")).FailureKind);
        Assert.True(pipeline.Execute(Clips.Text("x", 1), () => new FocusRestoreResult { Restored = true, KindHint = PasteFailureKind.NoInputFocus }).Success);
    }

    [Fact]
    public void FilesThatMovedOrChangedSinceTheCopyAreNotPasted()
    {
        using var dir = new TempDir();
        var file = dir.File("report.txt");
        File.WriteAllText(file, "v1");
        var repo = new InMemoryHistoryRepository(new LicenseGate());
        // Captured with no exclusions and no blob store, so the file entry records the file's
        // state at capture time.
        new CapturePipeline(new PolicyGate(Array.Empty<string>()), repo).TryCapture(new CaptureEvent { FilePaths = new[] { file, dir.Path } }, out _);
        var item = repo.ListRecent()[0];
        var (pipeline, ports) = Create();

        Assert.True(pipeline.Execute(item).Success);

        File.WriteAllText(file, "v2");
        // After the content is rewritten, the paste fails in Preparing with FileChanged. After
        // deletion it fails with FileMissing. Only the first paste reached the clipboard.
        var changed = pipeline.Execute(item);
        Assert.Equal((PasteStage.Preparing, PasteFailureKind.FileChanged), (changed.FailedAt!.Value, changed.FailureKind));

        File.Delete(file);
        Assert.Equal(PasteFailureKind.FileMissing, pipeline.Execute(item).FailureKind);
        Assert.Single(ports.Written);
    }
}
