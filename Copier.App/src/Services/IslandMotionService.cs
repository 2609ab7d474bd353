/*
 * Plays open and close transitions on a UI element by animating scale, vertical offset and opacity
 * together, in two styles. TopMorph pivots on the top edge and slides the element up by about its
 * own height. Follow pivots on the centre, with a small shrink and a 14-unit drop. Each Play call
 * cancels the previous run through a linked token source and reuses the element's [scale,
 * translate] TransformGroup. It starts from the current transform values, so an interrupted
 * transition continues from where it stopped. RunAsync then waits for the animations or a timeout
 * and snaps to the end values. When client-area animation is turned off, the Jump methods set the
 * end state directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Copier.App.Services;

public sealed class IslandMotionService
{
    private static readonly Duration OpenDuration = TimeSpan.FromMilliseconds(200);
    private static readonly Duration FollowOpenDuration = TimeSpan.FromMilliseconds(140);
    private static readonly Duration CloseDuration = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// EaseOutExpo is used for opening and EaseInSoft for closing; RunAsync picks one by direction.
    /// </summary>
    private static readonly KeySpline EaseOutExpo = new(0.16, 1, 0.3, 1);
    private static readonly KeySpline EaseInSoft = new(0.55, 0, 0.85, 0.35);

    private const double TopMorphClosedScale = 0.96;
    private const double FollowClosedScale = 0.94;
    private const double FollowClosedTravel = 14;
    /// <summary>
    /// Closed elements fade only to this floor, never to full transparency; the final snap also
    /// clamps to it.
    /// </summary>
    private const double MinOpacity = 0.12;
    /// <summary>
    /// Offset used when the element has no measurable height yet.
    /// </summary>
    private const double FallbackTravel = 280;
    /// <summary>
    /// Positions of the scale and translate transforms inside the TransformGroup; EnsureTransforms
    /// relies on this order.
    /// </summary>
    private const int ScaleIndex = 0;
    private const int TranslateIndex = 1;

    /// <summary>
    /// Source for the current run, replaced on each Play call and linked to the caller's token so
    /// either side can cancel.
    /// </summary>
    private CancellationTokenSource? _cts;

    public bool IsBusy { get; private set; }

    public Task PlayOpenAsync(
        UIElement target,
        IslandMotionStyle style = IslandMotionStyle.TopMorph,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Cancelling here makes the previous RunAsync skip its final snap, leaving the element to
        // this new run.
        Cancel();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        EnsureTransforms(target, out var scale, out var ty);

        if (!SystemParameters.ClientAreaAnimation || token.IsCancellationRequested)
        {
            JumpOpen(target);
            return Task.CompletedTask;
        }

        var duration = style == IslandMotionStyle.Follow ? FollowOpenDuration : OpenDuration;
        double fromY;
        double fromScale;

        if (style == IslandMotionStyle.Follow)
        {
            fromScale = FollowClosedScale;
            fromY = ty.Y;
            // An offset near zero means the element is at rest, so the open starts 14 below. A
            // leftover offset such as 9 from an interrupted close is kept.
            if (Math.Abs(fromY) < 2) fromY = FollowClosedTravel;
        }
        else
        {
            fromScale = TopMorphClosedScale;
            fromY = ty.Y;
            // An offset above -8 (for example 0, when open) is not a closed position, so the start
            // is recomputed; a height of 100 gives -102.
            if (fromY > -8) fromY = GetTopMorphClosedOffsetY(target);
        }

        ty.Y = fromY;
        scale.ScaleX = fromScale;
        scale.ScaleY = fromScale;

        var fromOpacity = target.Opacity;
        // Nearly opaque or nearly invisible elements restart the fade from 0.12; values between
        // those bounds are kept.
        if (fromOpacity < MinOpacity || fromOpacity > 0.99) fromOpacity = MinOpacity;
        target.Opacity = fromOpacity;

        // The top-edge pivot makes a TopMorph shrink toward the top, while Follow scales about its
        // centre.
        target.RenderTransformOrigin = style == IslandMotionStyle.Follow
            ? new Point(0.5, 0.5)
            : new Point(0.5, 0);

        AppDiag.Log($"motion open style={style} fromY={fromY:F0} dur={duration.TimeSpan.TotalMilliseconds:F0}");

        return RunAsync(target, scale, ty, fromY, 0, fromScale, 1, fromOpacity, 1, duration, open: true, token);
    }

    public Task PlayCloseAsync(
        UIElement target,
        IslandMotionStyle style = IslandMotionStyle.TopMorph,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        Cancel();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        EnsureTransforms(target, out var scale, out var ty);

        if (!SystemParameters.ClientAreaAnimation || token.IsCancellationRequested)
        {
            JumpClosed(target, style);
            return Task.CompletedTask;
        }

        double toY;
        double toScale;
        if (style == IslandMotionStyle.Follow)
        {
            toY = FollowClosedTravel;
            toScale = FollowClosedScale;
            target.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        else
        {
            toY = GetTopMorphClosedOffsetY(target);
            toScale = TopMorphClosedScale;
            target.RenderTransformOrigin = new Point(0.5, 0);
        }

        var fromY = ty.Y;
        // A TopMorph offset below -8 is already near the closed position, and a Follow offset
        // beyond 40 is out of range; both restart from 0.
        if (style == IslandMotionStyle.TopMorph && fromY < -8)
            fromY = 0;
        else if (style == IslandMotionStyle.Follow && Math.Abs(fromY) > 40)
            fromY = 0;

        // A scale outside 0.5–1.05 or an opacity at or below 0.5 is treated as fully open (1).
        var fromScale = scale.ScaleX > 0.5 && scale.ScaleX < 1.05 ? scale.ScaleX : 1;
        var fromOpacity = target.Opacity > 0.5 ? target.Opacity : 1;

        AppDiag.Log($"motion close style={style} toY={toY:F0} dur={CloseDuration.TimeSpan.TotalMilliseconds:F0}");

        return RunAsync(
            target, scale, ty,
            fromY, toY,
            fromScale, toScale,
            fromOpacity, MinOpacity,
            CloseDuration,
            open: false,
            token);
    }

    /// <summary>
    /// Clocks are stopped first because a HoldEnd animation would otherwise override the local
    /// values set here.
    /// </summary>
    public void JumpOpen(UIElement target)
    {
        ArgumentNullException.ThrowIfNull(target);
        StopClocks(target, out var scale, out var ty);
        target.Opacity = 1;
        scale.ScaleX = 1;
        scale.ScaleY = 1;
        ty.Y = 0;
        IsBusy = false;
    }

    public void JumpClosed(
        UIElement target,
        IslandMotionStyle style = IslandMotionStyle.TopMorph)
    {
        ArgumentNullException.ThrowIfNull(target);
        StopClocks(target, out var scale, out var ty);
        target.Opacity = MinOpacity;

        if (style == IslandMotionStyle.Follow)
        {
            scale.ScaleX = FollowClosedScale;
            scale.ScaleY = FollowClosedScale;
            ty.Y = FollowClosedTravel;
            target.RenderTransformOrigin = new Point(0.5, 0.5);
        }
        else
        {
            scale.ScaleX = TopMorphClosedScale;
            scale.ScaleY = TopMorphClosedScale;
            ty.Y = GetTopMorphClosedOffsetY(target);
            target.RenderTransformOrigin = new Point(0.5, 0);
        }

        IsBusy = false;
    }

    /// <summary>
    /// Sets only the local Y value, using the TopMorph offset whatever the style. Any animation
    /// still holding Y keeps overriding it.
    /// </summary>
    public void RefreshClosedOffset(UIElement target)
    {
        ArgumentNullException.ThrowIfNull(target);
        EnsureTransforms(target, out _, out var ty);
        ty.Y = GetTopMorphClosedOffsetY(target);
    }

    /// <summary>
    /// Cancel may hit an already-disposed source; both steps swallow errors so Cancel can always
    /// run and clear IsBusy.
    /// </summary>
    public void Cancel()
    {
        try
        {
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            _cts?.Dispose();
        }
        catch
        {
        }

        _cts = null;
        IsBusy = false;
    }

    private async Task RunAsync(
        UIElement target,
        ScaleTransform scale,
        TranslateTransform ty,
        double fromY,
        double toY,
        double fromScale,
        double toScale,
        double fromOpacity,
        double toOpacity,
        Duration duration,
        bool open,
        CancellationToken ct)
    {
        IsBusy = true;
        try
        {
            var spline = open ? EaseOutExpo : EaseInSoft;

            // The four property animations run in parallel. Any whose start and end match returns
            // a completed task immediately.
            var work = Task.WhenAll(
                AnimateSplineAsync(scale, ScaleTransform.ScaleXProperty, fromScale, toScale, duration, spline, ct),
                AnimateSplineAsync(scale, ScaleTransform.ScaleYProperty, fromScale, toScale, duration, spline, ct),
                AnimateSplineAsync(ty, TranslateTransform.YProperty, fromY, toY, duration, spline, ct),
                AnimateSplineAsync(target, UIElement.OpacityProperty, fromOpacity, toOpacity, duration, spline, ct));

            // Guard timeout of duration + 180 ms (380 ms for a 200 ms open). WhenAny returns
            // whichever task finishes first without rethrowing its cancellation or failure, so a
            // guard win or failed work is only logged.
            var guard = Task.Delay(duration.TimeSpan + TimeSpan.FromMilliseconds(180), ct);
            var winner = await Task.WhenAny(work, guard).ConfigureAwait(true);
            if (winner != work || !work.IsCompletedSuccessfully)
            {
                AppDiag.Log("motion timeout/fallback snap");
            }
        }
        catch (OperationCanceledException)
        {
            AppDiag.Log("motion canceled");
            throw;
        }
        finally
        {
            // On cancellation the element is left alone: the cancellation already removed this
            // run's animations, and the Play call that cancelled it owns the clocks and IsBusy now.
            if (!ct.IsCancellationRequested)
            {
                // Clears the clocks and writes the end values directly, so the end state is the
                // same whether the animations completed or timed out. Opening always ends at
                // opacity 1.
                StopClocks(target, out scale, out ty);
                scale.ScaleX = toScale;
                scale.ScaleY = toScale;
                ty.Y = toY;
                target.Opacity = toOpacity < MinOpacity ? MinOpacity : toOpacity;
                if (open)
                    target.Opacity = 1;
                IsBusy = false;
            }
        }
    }

    private static Task AnimateSplineAsync(
        IAnimatable target,
        DependencyProperty dp,
        double from,
        double to,
        Duration duration,
        KeySpline spline,
        CancellationToken ct)
    {
        // Skips animating a property that would not move, such as closing Follow from scale 0.94
        // to 0.94.
        if (Math.Abs(from - to) < 0.0001)
            return Task.CompletedTask;

        // Continuations run asynchronously so awaiting code never runs inline inside the Completed
        // or cancellation callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var anim = new DoubleAnimationUsingKeyFrames
        {
            Duration = duration,
            FillBehavior = FillBehavior.HoldEnd,
        };

        // The discrete frame at time zero pins the start value; the spline frame eases to the end
        // value over the full duration.
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(duration.TimeSpan), spline));

        EventHandler? onCompleted = null;
        // The handler unsubscribes itself so the completed animation holds no reference to this
        // task.
        onCompleted = (_, _) =>
        {
            anim.Completed -= onCompleted;
            tcs.TrySetResult();
        };
        anim.Completed += onCompleted;

        CancellationTokenRegistration reg = default;
        if (ct.CanBeCanceled)
        {
            // On cancellation the handler is detached and the animation removed, returning the
            // property to its base value (the start value set by the Play call). The task is then
            // marked cancelled.
            reg = ct.Register(() =>
            {
                try
                {
                    anim.Completed -= onCompleted;
                    target.BeginAnimation(dp, null);
                }
                catch
                {
                }

                tcs.TrySetCanceled(ct);
            });
        }

        // Releases the cancellation registration once the task ends, whether it completed or was
        // cancelled.
        _ = tcs.Task.ContinueWith(_ => reg.Dispose(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        // Starting an animation on a property replaces any animation already running on it.
        target.BeginAnimation(dp, anim);
        return tcs.Task;
    }

    /// <summary>
    /// Closed TopMorph offset is minus 1.02 times the element's height, for example 60 → -61.2. It
    /// uses RenderSize, then ActualHeight, then -280 when neither is at least 1.
    /// </summary>
    private static double GetTopMorphClosedOffsetY(UIElement target)
    {
        var h = target.RenderSize.Height;
        if (h < 1 && target is FrameworkElement fe)
            h = fe.ActualHeight;
        if (h < 1)
            return -FallbackTravel;

        var travel = h * 1.02;
        return -travel;
    }

    /// <summary>
    /// Removes all four animations so that local values take effect; errors from removal are
    /// ignored.
    /// </summary>
    private static void StopClocks(UIElement target, out ScaleTransform scale, out TranslateTransform ty)
    {
        EnsureTransforms(target, out scale, out ty);
        try
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            ty.BeginAnimation(TranslateTransform.YProperty, null);
            target.BeginAnimation(UIElement.OpacityProperty, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reuses the existing group only when its first two children are a scale and a translate.
    /// Otherwise RenderTransform is replaced, discarding any transform set there before.
    /// </summary>
    private static void EnsureTransforms(UIElement target, out ScaleTransform scale, out TranslateTransform translate)
    {
        if (target.RenderTransform is TransformGroup g
            && g.Children.Count >= 2
            && g.Children[ScaleIndex] is ScaleTransform s
            && g.Children[TranslateIndex] is TranslateTransform t)
        {
            scale = s;
            translate = t;
            return;
        }

        scale = new ScaleTransform(1, 1);
        translate = new TranslateTransform(0, 0);
        target.RenderTransform = new TransformGroup { Children = { scale, translate } };
    }
}
