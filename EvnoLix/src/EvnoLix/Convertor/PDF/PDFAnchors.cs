using System.Collections;

namespace EvnoLix.Convertor.PDF
{
    /// <summary>
    /// Summary description for PDFAnchors.
    /// </summary>
    public class PDFAnchors : CollectionBase
    {
        public int Add(PDFAnchor anchor)
        {
            return List.Add(anchor);
        }

        /// <summary>
        /// Gets the specified item.
        /// </summary>
        /// <param name="index">The index.</param>
        public PDFAnchor this[int index]
        {
            get
            {
                return (PDFAnchor) List[index];
            }
            set
            {
                List[index] = value;
            }
        }

        /// <summary>
        /// Returns the index of the anchor with the given id, or -1.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>        
        public int IndexOf(string id)
        {
            int index = -1;
            for(int i=0; i<Count; i++)
            {
                if(this[i].ID == id)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }
    }

}
