/*
 * Focuses the Entry when the trigger fires, but only if it is visible.
 */
using Xamarin.Forms;

namespace Alnovo.App.PCL.Behaviors
{
	public class FocusTriggerAction : TriggerAction<Entry>
	{
		protected override void Invoke(Entry sender)
		{
			if (sender.IsVisible) sender.Focus();
		}
	}
}
