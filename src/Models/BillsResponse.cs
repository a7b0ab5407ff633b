/*
 * Wraps bill list rows in a Bills list that defaults to empty.
 */
using System.Collections.Generic;

namespace SyreLia.Models
{
    public class BillsResponse
    {
        public List<BillListItemDto> Bills { get; set; } = new();
    }
}
