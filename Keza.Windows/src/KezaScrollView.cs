/*
 * Wraps a KezaWrapperView in a vertically scrolling ScrollViewer and keeps the wrapper told of the
 * visible viewport size. The wrapper is initialized once, on the first layout pass where this
 * control has a nonzero width. After that, viewport size changes reported by the scroll viewer and
 * this control's own size changes are both forwarded through OnSuperviewResized.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Keza.Windows
{
    public class KezaScrollView : ContentControl
    {
        public KezaWrapperView KezaWrapperView { get; private set; }

        public KezaScrollView(KezaOrganizerType kezaOrganizerType)
        {
            Init(kezaOrganizerType);
        }

        private ScrollViewer scrollViewer;

        private void Init(KezaOrganizerType kezaOrganizerType)
        {
            scrollViewer = new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Focusable = false,
            };
            Content = scrollViewer;
            KezaWrapperView = new KezaWrapperView(kezaOrganizerType, scrollViewer);
            scrollViewer.Content = KezaWrapperView;
            scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
            LayoutUpdated += KezaScrollView_LayoutUpdated;
            SizeChanged += KezaScrollView_SizeChanged;
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Plain scrolling changes only the offset, which is ignored; only viewport size
            // changes are passed on.
            if (e.ViewportHeightChange != 0 || e.ViewportWidthChange != 0)
            {
                KezaWrapperView.OnSuperviewResized(new System.Windows.Size(e.ViewportWidth, e.ViewportHeight));
            }
        }

        private bool loaded = false;

        private void KezaScrollView_LayoutUpdated(object sender, EventArgs e)
        {
            // Waits for a real width so Init runs on a laid-out control; the handler then
            // unsubscribes itself, so it runs only once.
            if (!loaded && ActualWidth > 0)
            {
                loaded = true;
                LayoutUpdated -= KezaScrollView_LayoutUpdated;
                KezaWrapperView.Init();
            }
        }

        private void KezaScrollView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            KezaWrapperView.OnSuperviewResized(new System.Windows.Size(scrollViewer.ViewportWidth, scrollViewer.ViewportHeight));
        }
    }
}
