using System;
using System.Windows.Media;

namespace SA01
{
    /// <summary>
    /// CompositionTarget.Rendering can fire more than once for one frame; FrameUpdating fires once
    /// per new frame, when the rendering time has moved on. Handlers run on the UI thread.
    /// </summary>
    public static class CompositionTargetEx
    {
        private static TimeSpan lastRenderingTime;
        private static EventHandler<RenderingEventArgs> frameUpdating;

        public static event EventHandler<RenderingEventArgs> FrameUpdating
        {
            add
            {
                if (frameUpdating == null)
                    CompositionTarget.Rendering += CompositionTarget_Rendering;
                frameUpdating += value;
            }
            remove
            {
                frameUpdating -= value;
                if (frameUpdating == null)
                    CompositionTarget.Rendering -= CompositionTarget_Rendering;
            }
        }

        private static void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            var args = (RenderingEventArgs)e;
            if (args.RenderingTime == lastRenderingTime)
                return;
            lastRenderingTime = args.RenderingTime;
            frameUpdating?.Invoke(sender, args);
        }
    }
}
