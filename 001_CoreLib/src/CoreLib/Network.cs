/*
 * Mutable record for one axis label: its text and pixel geometry, plus flags set while
 * ExtractEditor lays out the labels.
 */
namespace CoreLib
{
    public class Network
    {
        private string label;
        private double x;
        private double markOffset;
        private double width;
        private bool hasDate;
        private bool isShowing;
        public Network()
        {
        }

        public string Label
        {
            get
            {
                return label;
            }
            set
            {
                label = value;
            }
        }
        
        /// <summary>
        /// Left edge in pixels, set to the tick position minus MarkOffset.
        /// </summary>
        public double X
        {
            get
            {
                return x;
            }
            set
            {
                x = value;
            }
        }
        
        /// <summary>
        /// Distance from the label's left edge to the point that sits on the tick mark.
        /// </summary>
        public double MarkOffset
        {
            get
            {
                return markOffset;
            }
            set
            {
                markOffset = value;
            }
        }
        
        public double Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }
        
        public bool HasDate
        {
            get
            {
                return hasDate;
            }
            set
            {
                hasDate = value;
            }
        }
        
        /// <summary>
        /// Reset to true on each layout pass, then cleared when the label is thinned out or
        /// overlaps the previous one.
        /// </summary>
        public bool IsShowing
        {
            get
            {
                return isShowing;
            }
            set
            {
                isShowing = value;
            }
        }
    }
}
