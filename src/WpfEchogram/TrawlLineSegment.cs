using System.Collections.Generic;

namespace Lornevia.EchoSounderViews.WpfEchogram {
	/// <summary>
	/// Segment of a trawl line (upper and lower line) for a ping interval.
	/// </summary>
	internal class TrawlLineSegment {
		/// <summary>
		/// The lists are stored as given, not copied.
		/// </summary>
		internal TrawlLineSegment(int color, SortedList<long, double> upperLine, SortedList<long, double> lowerLine, bool displayOpening) {
			Color = color;
			UpperLine = upperLine;
			LowerLine = lowerLine;
			DisplayOpening = displayOpening;
		}
		/// <summary>
		/// Color number of line
		/// </summary>
		internal int Color { get; set; }
		/// <summary>
		/// Display Opening Line
		/// </summary>
		internal bool DisplayOpening { get; set; }
		/// <summary>
		/// Upper line points (ping, depth)
		/// </summary>
		internal SortedList<long, double> UpperLine { get; set; }
		/// <summary>
		/// Lower line points (ping, depth)
		/// </summary>
		internal SortedList<long, double> LowerLine { get; set; }
	}
}
