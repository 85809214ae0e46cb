/*
 * Draws a CircleView as a filled circle with an optional border in place of the native button. It
 * also turns raw touch events into the view's pressed, released and cancelled calls. Border and
 * fill property changes trigger a redraw, and each draw reads the current element's values.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Alnovo.App.PCL.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;

[assembly: ExportRenderer(typeof(CircleView), typeof(Alnovo.App.Lib.Android.ImageCircleRenderer))]

namespace Alnovo.App.Lib.Android
{
    [Preserve(AllMembers = true)]
    public class ImageCircleRenderer : Xamarin.Forms.Platform.Android.ButtonRenderer
    {
        private Context _context;

        public ImageCircleRenderer(Context context)
            : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(
            Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            // The native button stays across element changes, so its touches are handled once,
            // for whichever element is current.
            if (e.OldElement != null)
            {
                return;
            }

            Control.Touch += (object sender, View.TouchEventArgs args) =>
            {
                // Only down, up and cancel are forwarded; moves and other actions are ignored.
                if (args.Event.Action == MotionEventActions.Down)
                {
                    (Element as CircleView)?.OnPressed();
                }
                else if (args.Event.Action == MotionEventActions.Up)
                {
                    (Element as CircleView)?.OnReleased();
                }
                else if (args.Event.Action == MotionEventActions.Cancel)
                {
                    (Element as CircleView)?.OnCancelled();
                }
            };
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // DrawChild reads these three properties, so a change to any of them needs a repaint.
            if (e.PropertyName == Button.BorderColorProperty.PropertyName
                || e.PropertyName == CircleView.BorderThicknessProperty.PropertyName
                || e.PropertyName == CircleView.FillColorProperty.PropertyName)
            {
                Invalidate();
            }
        }

        protected override bool DrawChild(Canvas canvas, View child, long drawingTime)
        {
            // Fits the circle to the shorter side: a 200 by 120 view gives a radius of 60.
            float radius = Math.Min(Width, Height) / 2f;

            var borderThickness = ((CircleView)Element).BorderThickness;

            var strokeWidth = 0f;

            if (borderThickness > 0)
            {
                var density = _context.Resources.DisplayMetrics.Density;
                // Converts the border from density-independent units to pixels and rounds up: a
                // thickness of 2 at density 2 gives ceiling(4.5) = 5 pixels.
                strokeWidth = (float)Math.Ceiling((borderThickness * density) + 0.5f);
            }

            using (var path = new Path())
            {
                // A stroke is centred on its path, so pulling the radius in by half the width
                // keeps the border inside the view: 60 - 2.5 = 57.5.
                radius -= strokeWidth / 2f;

                path.AddCircle(Width / 2f, Height / 2f, radius, Path.Direction.Ccw);

                using (var fillPaint = new Paint { AntiAlias = true })
                {
                    fillPaint.SetStyle(Paint.Style.Fill);
                    fillPaint.Color = ((CircleView)Element).FillColor.ToAndroid();
                    canvas.DrawPath(path, fillPaint);
                }

                // The fill is painted first so the border lies over its edge; with no border, only
                // the fill is drawn.
                if (strokeWidth > 0f)
                {
                    using (var strokePaint = new Paint
                        { AntiAlias = true, StrokeWidth = strokeWidth })
                    {
                        strokePaint.SetStyle(Paint.Style.Stroke);
                        strokePaint.Color = ((CircleView)Element).BorderColor.ToAndroid();
                        canvas.DrawPath(path, strokePaint);
                    }
                }
            }

            // base.DrawChild is never called, so the native button child is not painted and only
            // the circle shows.
            return true;
        }
    }
}
