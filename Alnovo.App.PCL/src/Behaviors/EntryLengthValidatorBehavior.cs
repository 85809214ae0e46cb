/*
 * Keeps an attached Entry's text no longer than MaxLength by putting back the previous text
 * whenever an edit goes over.
 */
using Xamarin.Forms;

namespace Alnovo.App.PCL.Behaviors
{
    public class EntryLengthValidatorBehavior : Behavior<Entry>
    {
        /// <summary>
        /// With the default of 0, any non-empty text is reverted.
        /// </summary>
        public int MaxLength { get; set; }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);

            bindable.TextChanged += OnEntryTextChanged;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);

            bindable.TextChanged -= OnEntryTextChanged;
        }

        private void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {
            Entry entry = (Entry)sender;
            if (entry.Text != null && entry.Text.Length > this.MaxLength)
            {
                // Unsubscribing first stops the reverting Text assignment from re-entering this
                // handler, and resubscribing keeps later edits checked.
                entry.TextChanged -= OnEntryTextChanged;
                entry.Text = args.OldTextValue;
                entry.TextChanged += OnEntryTextChanged;
            }
        }
    }
}
