using Xamarin.Forms;

namespace Alnovo.App.PCL.Behaviors
{
    public class EntryFocusBehavior : Behavior<Entry>
    {
        public string NextFocusElementName { get; set; }

        /// <summary>
        /// Overrides OnAttachedTo to listen to the TextChanged event
        /// </summary>
        /// <param name="entry"></param>
        protected override void OnAttachedTo(Entry entry)
        {
            base.OnAttachedTo(entry);

            entry.TextChanged += OnEntryTextChanged;
        }

        /// <summary>
        /// Overrides OnDetachingFrom to detach the TextChanged event
        /// </summary>
        /// <param name="entry"></param>
        protected override void OnDetachingFrom(Entry entry)
        {
            base.OnDetachingFrom(entry);
            entry.TextChanged -= OnEntryTextChanged;
        }

        /// <summary>
        /// OnEntryTextChanged checks that the xName element has been set,
        /// If this has been set we assume this should be focused. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        void OnEntryTextChanged(object sender, TextChangedEventArgs args)
        {

            // With no target name set, text changes do nothing here.
            if (string.IsNullOrEmpty(NextFocusElementName))
                return;

            // Walks up from the entry's parent, searching each ancestor's name scope, until the
            // named Entry is found or the root is passed.
            var parent = ((Entry)sender).Parent;
            while (parent != null)
            {
                var Entry = parent.FindByName<Entry>(NextFocusElementName);

                if (Entry != null)
                {
                    // Focus moves on every text change, including the first character typed. The
                    // nearest ancestor that resolves the name wins.
                    Entry.Focus();
                    break;
                }
                else
                {
                    parent = parent.Parent;
                }
            }

        }
    }
}
