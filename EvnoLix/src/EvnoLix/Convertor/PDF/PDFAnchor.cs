/*
 * Holds one named anchor: its id, the HTML node that first declared that id, and the PDF objects
 * for the link and its target. registerAnchors fills ID and IDNode, and renderAux compares IDNode
 * with each node, so only the declaring node is handed the anchor for its text or image.
 */
namespace EvnoLix.Convertor.PDF
{
    public class PDFAnchor
    {
        private string _id;		// ID string
        private PDFObject _anchorObj;	// The anchor object
        private PDFSubText _targetObj;	// Target which the anchor refers to
        private HTMLNode _idNode;	// The html node which defines the id
		
        public string ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public PDFObject AnchorObj
        {
            get
            {
                return _anchorObj;
            }
            set
            {
                _anchorObj = value;
            }
        }

        public PDFSubText TargetObj
        {
            get
            {
                return _targetObj;
            }
            set
            {
                _targetObj = value;
            }
        }

        public HTMLNode IDNode
        {
            get
            {
                return _idNode;
            }
            set
            {
                _idNode = value;
            }
        }
    }
}
