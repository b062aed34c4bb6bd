/*
 * Plain models describing table content: a section with a header and rows, where TextValueRow is
 * the text kind of row and its RowType chooses the layout.
 */
using System.Collections.Generic;

namespace CarInfo.Models
{
    public class Section
    {
        public string Header { get; set; }
        /// <summary>
        /// Rows is get-only, but the list itself is mutable, so callers fill it with Add.
        /// </summary>
        public IList<ISectionRow> Rows { get; } = new List<ISectionRow>();
    }


    public interface ISectionRow
    {
    }

    public enum RowType
    {
        TitleAndValue,
        TitleOnly,
        ValueOnly,
        ImageOnly
    }

    public class TextValueRow : ISectionRow
    {
        public string Title { get; set; }

        public string Value { get; set; }

        public RowType Type { get; set; }
    }

}
