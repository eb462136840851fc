/*
 * Runs an endlessly looping vertical news carousel by moving one translated panel, whether a timer
 * drives it or the user drags or turns the mouse wheel. Size-change handlers measure the primary
 * list and decide whether its height outruns the viewport; only then is the secondary list shown
 * and movement allowed. All movement goes through MoveCarousel, which wraps the shared offset by
 * the loop height. Pointer and wheel handlers pause the timer's movement through flags and a
 * resume time that each tick checks. The timer runs only while the control is attached to the
 * visual tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrameRen.Views;

public partial class NewsView : UserControl
{
    /// <summary>
    /// About 60 ticks per second; at 0.3 units per tick, automatic movement is roughly 18 units per
    /// second.
    /// </summary>
    private static readonly TimeSpan CarouselTickInterval = TimeSpan.FromMilliseconds(16);
    private static readonly TimeSpan CarouselStartDelay = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Short pause before automatic movement resumes after the pointer leaves, a drag ends or the
    /// wheel turns.
    /// </summary>
    private static readonly TimeSpan CarouselMouseDelay = TimeSpan.FromSeconds(0.2);
    private const double CarouselSpeed = 0.3;
    private const double MouseWheelScrollSpeed = 40;
    /// <summary>
    /// The primary list must exceed the viewport height by more than one unit before rotation is
    /// enabled, so rounding differences alone never enable it.
    /// </summary>
    private const double CarouselHeightTolerance = 1;

    private readonly DispatcherTimer carouselTimer;
    private readonly TranslateTransform carouselTransform;
    private Border? carouselViewport;
    private ItemsControl? primaryItemsControl;
    private ItemsControl? secondaryItemsControl;
    private StackPanel? carouselPanel;
    /// <summary>
    /// Distance after which the panel's position repeats: primary list height plus panel spacing.
    /// It stays zero until the first measurement, and zero blocks all movement.
    /// </summary>
    private double loopHeight;
    /// <summary>
    /// Current vertical translation, kept in the range (-loopHeight, 0] by MoveCarousel.
    /// </summary>
    private double offset;
    private bool canRotateCarousel;
    private bool isPointerOverCarousel;
    private bool isPointerPressedOnCarousel;
    private bool isDraggingCarousel;
    private double dragStartPointerY;
    private double lastPointerY;
    /// <summary>
    /// Ticks do nothing before this UTC time.
    /// </summary>
    private DateTime resumeAtUtc;

    public NewsView()
    {
        carouselTransform = new TranslateTransform();

        InitializeComponent();
        carouselViewport = this.FindControl<Border>("CarouselViewport");
        primaryItemsControl = this.FindControl<ItemsControl>("PrimaryItemsControl");
        secondaryItemsControl = this.FindControl<ItemsControl>("SecondaryItemsControl");
        carouselPanel = this.FindControl<StackPanel>("CarouselPanel");

        if (carouselPanel != null)
        {
            carouselPanel.RenderTransform = carouselTransform;
        }

        if (carouselViewport != null)
        {
            carouselViewport.SizeChanged += OnCarouselViewportSizeChanged;
            // Passing true for handled events lets the viewport see pointer input in the tunnel
            // phase even after child items have handled it.
            carouselViewport.AddHandler(PointerPressedEvent, OnCarouselPointerPressed, RoutingStrategies.Tunnel, true);
            carouselViewport.AddHandler(PointerMovedEvent, OnCarouselPointerMoved, RoutingStrategies.Tunnel, true);
            carouselViewport.AddHandler(PointerReleasedEvent, OnCarouselPointerReleased, RoutingStrategies.Tunnel, true);
            carouselViewport.AddHandler(PointerCaptureLostEvent, OnCarouselPointerCaptureLost, RoutingStrategies.Tunnel, true);
            carouselViewport.AddHandler(PointerWheelChangedEvent, OnCarouselPointerWheelChanged, RoutingStrategies.Tunnel, true);
        }

        if (primaryItemsControl != null)
        {
            primaryItemsControl.SizeChanged += OnPrimaryItemsControlSizeChanged;
        }

        carouselTimer = new DispatcherTimer
        {
            Interval = CarouselTickInterval
        };
        carouselTimer.Tick += OnCarouselTick;

        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        resumeAtUtc = DateTime.UtcNow + CarouselStartDelay;
        carouselTimer.Start();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        carouselTimer.Stop();
    }

    private void OnPrimaryItemsControlSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var spacing = carouselPanel?.Spacing ?? 0;
        // For example, a list height of 500 with spacing 10 gives a loopHeight of 510.
        loopHeight = e.NewSize.Height + spacing;
        UpdateCarouselState();
    }

    private void OnCarouselViewportSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateCarouselState();
    }

    private void OnCarouselTick(object? sender, EventArgs e)
    {
        if (!canRotateCarousel || isPointerOverCarousel || isPointerPressedOnCarousel || isDraggingCarousel || DateTime.UtcNow < resumeAtUtc || loopHeight <= 0)
        {
            return;
        }

        MoveCarousel(-CarouselSpeed);
    }

    private void OnCarouselPointerEntered(object? sender, PointerEventArgs e)
    {
        isPointerOverCarousel = true;
    }

    private void OnCarouselPointerExited(object? sender, PointerEventArgs e)
    {
        isPointerOverCarousel = false;
        var resumeAt = DateTime.UtcNow + CarouselMouseDelay;
        // Only lengthens the pause and never cuts short a later resume time that is already set,
        // such as the start delay.
        if (resumeAt > resumeAtUtc)
        {
            resumeAtUtc = resumeAt;
        }
    }

    private void OnCarouselPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press can begin a drag.
        if (!canRotateCarousel || carouselViewport == null || !e.GetCurrentPoint(carouselViewport).Properties.IsLeftButtonPressed)
        {
            return;
        }

        isPointerPressedOnCarousel = true;
        dragStartPointerY = e.GetPosition(carouselViewport).Y;
        lastPointerY = dragStartPointerY;
    }

    private void OnCarouselPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!isPointerPressedOnCarousel || carouselViewport == null)
        {
            return;
        }

        var pointerY = e.GetPosition(carouselViewport).Y;
        // A 4-unit threshold separates a click from a drag, so a plain press on an item is not
        // taken over.
        if (!isDraggingCarousel && Math.Abs(pointerY - dragStartPointerY) < 4)
        {
            return;
        }

        if (!isDraggingCarousel)
        {
            // Capture is taken once, when the drag starts, so moves outside the viewport still
            // scroll; EndCarouselDrag releases it.
            e.Pointer.Capture(carouselViewport);
        }

        isDraggingCarousel = true;
        // Each move applies only the change since the last event, so the content follows the
        // pointer.
        var deltaY = pointerY - lastPointerY;
        lastPointerY = pointerY;

        if (Math.Abs(deltaY) > 0)
        {
            MoveCarousel(deltaY);
            e.Handled = true;
        }
    }

    private void OnCarouselPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release counts as handled only after a real drag, so ending a drag does not also act
        // as a click on an item.
        if (isDraggingCarousel)
        {
            e.Handled = true;
        }

        EndCarouselDrag(e.Pointer);
    }

    private void OnCarouselPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndCarouselDrag(e.Pointer);
    }

    private void OnCarouselPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!canRotateCarousel || carouselViewport == null || Math.Abs(e.Delta.Y) <= 0)
        {
            return;
        }

        // One wheel notch of +1 moves the content down by 40 units. This resets the resume time
        // outright, even if it was later.
        MoveCarousel(e.Delta.Y * MouseWheelScrollSpeed);
        resumeAtUtc = DateTime.UtcNow + CarouselMouseDelay;
        e.Handled = true;
    }

    private void EndCarouselDrag(IPointer? pointer)
    {
        if (!isPointerPressedOnCarousel && !isDraggingCarousel)
        {
            return;
        }

        isPointerPressedOnCarousel = false;
        isDraggingCarousel = false;
        var resumeAt = DateTime.UtcNow + CarouselMouseDelay;
        if (resumeAt > resumeAtUtc)
        {
            resumeAtUtc = resumeAt;
        }

        // Releases capture only when the viewport holds it, leaving any other capture untouched.
        if (carouselViewport != null && ReferenceEquals(pointer?.Captured, carouselViewport))
        {
            pointer?.Capture(null);
        }
    }

    private void MoveCarousel(double deltaY)
    {
        if (!canRotateCarousel || loopHeight <= 0)
        {
            return;
        }

        // Wrap example with loopHeight 510: an offset of -509.8 moved by -0.3 gives -510.1, which
        // becomes -0.1. An offset of -5 dragged by +20 gives 15, which becomes -495.
        offset += deltaY;

        while (offset <= -loopHeight)
        {
            offset += loopHeight;
        }

        while (offset > 0)
        {
            offset -= loopHeight;
        }

        carouselTransform.Y = offset;
    }

    private void UpdateCarouselState()
    {
        var viewportHeight = carouselViewport?.Bounds.Height ?? 0;
        var wasRotationEnabled = canRotateCarousel;
        // For example, a viewport of 400 and a loopHeight of 510 enable rotation; a loopHeight of
        // 400.5 does not.
        canRotateCarousel = loopHeight > viewportHeight + CarouselHeightTolerance;

        if (secondaryItemsControl != null)
        {
            secondaryItemsControl.IsVisible = canRotateCarousel;
        }

        // When the content fits, the panel returns to its resting position and any drag state is
        // dropped.
        if (!canRotateCarousel)
        {
            offset = 0;
            carouselTransform.Y = 0;
            isPointerPressedOnCarousel = false;
            isDraggingCarousel = false;
            return;
        }

        // The start delay applies only when rotation switches from off to on, not on every resize.
        if (!wasRotationEnabled)
        {
            resumeAtUtc = DateTime.UtcNow + CarouselStartDelay;
        }
    }
}
