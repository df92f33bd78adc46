/*
 * Generic paged request carrying page size, page index, optional string filters and optional typed
 * items.
 */
using System.Collections.Generic;

namespace Engine.Application.Model
{
    public class BaseRequest<T>
    {
        public int PageItemCount { get; set;  }

        public int PageIndex { get; set; }
        public Dictionary<string,string>? Filter { get; set; }

        public List<T>? Items { get; set; }
    }
}
