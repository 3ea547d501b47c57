/*
 * Keeps template item infos in a dictionary keyed by each item's Name, so Add throws on a
 * duplicate name, while Remove ignores a missing name and both indexers return null for an unknown
 * name or an out-of-range index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnotor.ZalvaVik
{
	public class DocumentTemplateItemInfoCollection : IEnumerable<DocumentTemplateItemInfo>
	{
		Dictionary<string, DocumentTemplateItemInfo> items = new Dictionary<string, DocumentTemplateItemInfo>();

		public void Add(DocumentTemplateItemInfo item)
		{
			items.Add(item.Name, item);
		}
		public void Remove(string name)
		{
			if (items.ContainsKey(name)) {
				items.Remove(name);
			}
		}
		public int Count
		{
			get { return items.Count; }
		}
		
		public DocumentTemplateItemInfo this[string name]
		{
			get { 
				if (items.ContainsKey(name)) {
					return items[name];
				}
				return null;
			}
		}

		public DocumentTemplateItemInfo this[int index]
		{
			get {
				// Index order is the dictionary's enumeration order, which is not guaranteed to
				// match insertion order, and ElementAt walks from the start on every call.
				if (index >= 0 && index < items.Count) {
					// Not very efficient, but.. 
					return items.ElementAt(index).Value;
				} 
				return null;
			}
		}


		#region IEnumerable<DocumentTemplateItemInfo> Members

		public IEnumerator<DocumentTemplateItemInfo> GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return items.Values.GetEnumerator();
		}

		#endregion

	}
}
