/*
 * Carries what one summary entry shows: icon, name, count, empty-state text, query, cell type and
 * the action to run when clicked.
 */
using Dorbelia.Cell;
using System;

namespace Dorbelia.ViewModel
{
    public class SummaryItem
    {
        public string Icon { get; set; }
        public string Query { get; set; }
        public string Name { get; set; }
        public string EmptyMessage { get; set; }
        public int count { get; set; }
        public CellType CellType { get; set; }
        public Action Clicked { get; set; }
    }
}
