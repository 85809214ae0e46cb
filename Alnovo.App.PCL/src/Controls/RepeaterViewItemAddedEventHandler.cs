/*
 * Defines the event arguments and delegate raised when a repeater adds an item, carrying the
 * created view together with the model object it was built from.
 */
namespace Alnovo.App.PCL.Controls
{
	using System;
	using Xamarin.Forms;

	public class RepeaterViewItemAddedEventArgs : EventArgs
	{
		private readonly View view;
		private readonly object model;

		public RepeaterViewItemAddedEventArgs(View view, object model)
		{
			this.view = view;
			this.model = model;
		}

		public View View
		{
			get { return view; }
		}

		public object Model
		{
			get { return model; }
		}
	}

	public delegate void RepeaterViewItemAddedEventHandler(object sender, RepeaterViewItemAddedEventArgs args);
}
