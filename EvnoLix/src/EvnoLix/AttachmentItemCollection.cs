/*
 * Presents the owner's item table as an ICollection. Indexing, copying and enumeration read the
 * child controls of the owner's itemsTable, Count comes from the owner, and Add passes the stream
 * straight to the owner's Upload method.
 */
using System;
using EvnoLix;
using System.Collections.Generic;
using System.Collections;

namespace EvnoLix
{
		/*=======================================================================*/
		/// <summary>
		/// 附件对象列表。
		/// </summary>
		public class AttachmentItemCollection : ICollection
		{
				UploadAttachments _parent;

				internal AttachmentItemCollection(UploadAttachments parent)
				{
						_parent = parent;
				}

				/// <summary>
				/// 添加一个新的文件。
				/// </summary>
				public void Add(int filesize, string filename, System.IO.Stream stream)
				{
						_parent.Upload(filesize, filename, stream);
				}

				public AttachmentItem this[int index]
				{
						get
						{
								return _parent.itemsTable[index];
						}
				}

				// for databind

				public AttachmentItem[] ToArray()
				{
						// Copies element by element into a new array, which serves as a data
						// source.
						AttachmentItem[] items = _parent.itemsTable.GetItems();
						AttachmentItem[] copy = new AttachmentItem[items.Length];
						for (int i = 0; i < items.Length; i++)
						{
								copy[i] = items[i];
						}
						return copy;
				}

				// ICollection

				public void CopyTo(Array array, int index)
				{
						// The target array needs room from index up to index plus the item count.
						AttachmentItem[] items = _parent.itemsTable.GetItems();
						for (int i = 0, l = items.Length; i < l; i++)
						{
								array.SetValue(items[i], index + i);
						}
				}

				public int Count
				{
						get
						{
								return _parent.GetAttachmentCount();
						}
				}

				public bool IsSynchronized
				{
						get
						{
								return false;
						}
				}

				public object SyncRoot
				{
						get
						{
								return _parent.itemsTable.Controls.SyncRoot;
						}
				}

				// IEnumerable

				public IEnumerator GetEnumerator()
				{
						// Wraps the table's control enumerator; Current casts each child to
						// AttachmentItem, so a child of another type makes it throw.
						ControlEnumerator e = new ControlEnumerator();
						e._ctrls = _parent.itemsTable.Controls.GetEnumerator();
						return e;
				}

				class ControlEnumerator : IEnumerator
				{
						public IEnumerator _ctrls;

						public object Current
						{
								get
								{
										object r = _ctrls.Current;
										if (r == null)
												return r;
										return (AttachmentItem)r;
								}
						}

						public bool MoveNext()
						{
								return _ctrls.MoveNext();
						}

						public void Reset()
						{
								_ctrls.Reset();
						}
				}
		}
}
