/*
 * A Button with a bindable fill colour and border thickness, plus Pressed, Released and Cancelled
 * events that fire only when code calls the matching On methods.
 */
using System;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Controls
{
    public class CircleView : Button
    {

        public static readonly BindableProperty FillColorProperty = BindableProperty.Create(nameof(FillColor), typeof(Color), typeof(CircleView), Color.White, BindingMode.OneWay);

        public Color FillColor
        {
            get => (Color)GetValue(FillColorProperty);
            set => SetValue(FillColorProperty, value);
        }

        /// <summary>
        /// Defaults to 2, and is registered under a literal name that must match the property
        /// below.
        /// </summary>
        public static readonly BindableProperty BorderThicknessProperty = BindableProperty.Create("BorderThickness", typeof(int), typeof(CircleView), 2, BindingMode.OneWay);


        public int BorderThickness
        {
            get => (int)GetValue(BorderThicknessProperty);
            set => SetValue(BorderThicknessProperty, value);
        }



        public event EventHandler Pressed;
        public event EventHandler Released;
        public event EventHandler Cancelled;

        /// <summary>
        /// Each On method raises its event with empty args and does nothing when no handler is
        /// attached.
        /// </summary>
        public virtual void OnPressed() => Pressed?.Invoke(this, EventArgs.Empty);

        public virtual void OnReleased() => Released?.Invoke(this, EventArgs.Empty);

        public virtual void OnCancelled() => Cancelled?.Invoke(this, EventArgs.Empty);

    }
}
