/*
 * Attached property that rebuilds a TableView's content from Section models: each new value clears
 * the root and adds one TableSection per model, built by SectionsFactory.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using CarInfo.Models;
using CarInfo.Utils;

namespace CarInfo.Extensions
{
    public static class DynamicTableSections
    {
        public static readonly BindableProperty SectionsProperty =
          BindableProperty.CreateAttached("SectionsProperty", typeof(IList<Section>),
                                          typeof(DynamicTableSections), null,
                                          propertyChanged: SectionsChanged);

        /// <summary>
        /// The cast requires a TableView target; changing the list in place raises no callback, so
        /// a new list must be assigned to refresh.
        /// </summary>
        static void SectionsChanged(BindableObject source, object oldVal, object newVal)
        {
            var tableView = (TableView)source;
            var sections = (IList<Section>)newVal;

            // Clearing comes before the null check, so assigning null empties the table.
            tableView.Root.Clear();
            if (sections == null) { return; }

            foreach (var section in sections)
            {
                tableView.Root.Add(SectionsFactory.CreateSection(section));
            }
        }
    }
}
