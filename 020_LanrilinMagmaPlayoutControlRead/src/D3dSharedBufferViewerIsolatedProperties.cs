/*
 * Exposes a chosen set of a viewer control's settings to a property grid by wrapping one
 * D3dSharedBufferViewer and forwarding each property read and write straight to it. The
 * constructor stores the viewer once. After that, every property reads from or writes to that same
 * instance and holds no state of its own, so the grid always shows the viewer's current values.
 * The System.ComponentModel attributes on each property decide how the grid groups, shows and
 * describes it, and one property swaps in a custom editor.
 */
using System.Drawing;

namespace Lanrilin.Magma.Playout.ControlRead
{
	/// <summary>
	/// Properties used when displaying the instance of the control in the property grid for easier browsing.
	/// </summary>
	public class D3dSharedBufferViewerIsolatedProperties
	{
		/// <summary>
		/// This is the only state the class holds. It is set once by the constructor and never
		/// reassigned, so every property acts on the same viewer for the life of this object.
		/// </summary>
		private D3dSharedBufferViewer m_Viewer;

		/// <summary>
		/// Takes the viewer to wrap. Nothing checks it for null, so a null is stored as is and the
		/// first property access, not the constructor, throws a NullReferenceException.
		/// </summary>
		public D3dSharedBufferViewerIsolatedProperties(D3dSharedBufferViewer viewer)
		{
			m_Viewer = viewer;
		}
	
		#region Isolated Properties
		// ISOLATED PROPERTIES ************************************************************************************************************************************ 
		// The properties below are isolated properties that are not settings of the D3dSharedBufferViewer main class. We make that classe as clean as possible: 
		// the properties here are virtually mapped viewer own. Just used for the 'Help' tooltip about the property side, via 'System.ComponentModel.Description' attribute
		//
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Set the name to use to access the shared memory buffer of the d3D server.") ]
		public string ShareName 
		{
			// Get and set pass straight through with no validation, conversion or caching. Any
			// range checks or side effects of a write happen only inside the viewer's own setter,
			// and the same holds for every property below.
			get {return m_Viewer.ShareName;}
			set {m_Viewer.ShareName = value;}
		}
	
		/// <summary>
		/// Every property here shares the D3D category, so when the grid is sorted by category it
		/// lists them all together under one heading.
		/// </summary>
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the refresh rate in milliseconds.") ]
		public int RefreshRate
		{
			get {return m_Viewer.RefreshRate;}
			set {m_Viewer.RefreshRate = value;}
		}
	
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the color for drawings of 16:9 and HD safe area. ") ]
		public Color SafeArea16by9Color 
		{
			// Color is a struct, so this getter hands back a copy. Changing the returned value
			// does not reach the viewer; only assigning a whole Color through the setter does.
			get {return m_Viewer.SafeArea16by9Color;}
			set {m_Viewer.SafeArea16by9Color = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the color for drawings of 4:3 safe area. ") ]
		public Color SafeArea4by3Color
		{
			get {return m_Viewer.SafeArea4by3Color;}
			set {m_Viewer.SafeArea4by3Color = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the expected input field order. ") ]
		public bool InvertFields
		{ 
			get {return m_Viewer.InvertFields;}
			set {m_Viewer.InvertFields = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the expected component order - usually should be true for D3Dv1, false for current development versions of D3Dv2. ") ]
		public bool InvertComponents
		{
			get {return m_Viewer.InvertComponents;}
			set {m_Viewer.InvertComponents = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the forced aspect ratio of the signal, or 0 to use native ratio.") ]
		public float AspectRatio 
		{
			// No check for zero or negative values happens here, and the float goes to the viewer
			// as given. For example, 16f / 9f arrives as about 1.7777778f, and 0f is passed on
			// unchanged.
			get {return m_Viewer.AspectRatio;}
			set {m_Viewer.AspectRatio = value;}
		}
	
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the zoom mode.") ]
		public D3dSharedBufferViewer.D3DZoomMode ZoomMode
		{
			get {return m_Viewer.ZoomMode;}
			set {m_Viewer.ZoomMode = value;}
		}

		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets whether the image should be centered or top-left aligned.") ]
		public bool CenterInWindow
		{ 
			get {return m_Viewer.CenterInWindow;}
			set {m_Viewer.CenterInWindow = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets whether the image should be bilinearly filtered on minification or magnification.") ]
		public bool BilinearFiltering
		{
			get {return m_Viewer.BilinearFiltering;}
			set {m_Viewer.BilinearFiltering = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the zoom factor (only if zoom mode is proportional).") ]
		public float ZoomFactor
		{
			// This is forwarded whatever the current ZoomMode is. The wrapper does not tie the two
			// properties together, so a factor set while another mode is active is still passed to
			// the viewer.
			get {return m_Viewer.ZoomFactor;}
			set {m_Viewer.ZoomFactor = value;}
		}
	
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("If this is set, only the top field of the image is used on rendering -- this trades quality for performance, specially in HD where quality is not an issue.") ]
		public bool LimitToTopField
		{
			get {return m_Viewer.LimitToTopField;}
			set {m_Viewer.LimitToTopField = value;}
		}

		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets a bitmap to use as a background of the frame area.") ]
		public Bitmap BlendBackgroundBitmap
		{
			// The Bitmap reference is passed through in both directions without copying. The
			// caller and the viewer therefore refer to the same object, and this wrapper never
			// disposes it.
			get {return m_Viewer.BlendBackgroundBitmap;}
			set {m_Viewer.BlendBackgroundBitmap = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets a color to use as a background of the frame area.") ]
		public Color BlendBackgroundColor
		{
			get {return m_Viewer.BlendBackgroundColor;}
			set {m_Viewer.BlendBackgroundColor = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets what should be displayed as a background of the frame area.") ]
		public D3dSharedBufferViewer.BlendBackgroundTypes BlendBackgroundType
		{
			get {return m_Viewer.BlendBackgroundType;}
			set {m_Viewer.BlendBackgroundType = value;}
		}
		
		/// <summary>
		/// The Editor attribute makes the grid open Utils.FlagEnumUIEditor, registered as a
		/// UITypeEditor, when this value is edited, in place of the default enum drop-down.
		/// </summary>
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the safeareas to be drawn.") ]
		[ System.ComponentModel.Editor(typeof(Utils.FlagEnumUIEditor), typeof(System.Drawing.Design.UITypeEditor)) ]
		public D3dSharedBufferViewer.SafeAreas SafeAreaToDraw
		{
			get {return m_Viewer.SafeAreaToDraw;}
			set {m_Viewer.SafeAreaToDraw = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the desired view.") ]
		public D3dSharedBufferViewer.ViewModes ViewMode
		{
			get {return m_Viewer.ViewMode;}
			set {m_Viewer.ViewMode = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the desired color to be used when displaying a single channel.") ]
		public Color MonoChannelColor
		{
			get {return m_Viewer.MonoChannelColor;}
			set {m_Viewer.MonoChannelColor = value;}
		}
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Sets the threshold for the saturation/luma gamut check.") ]
		public float GamutCheckThreshold
		{
			get {return m_Viewer.GamutCheckThreshold;}
			set {m_Viewer.GamutCheckThreshold = value;}
		}		
		
		[ System.ComponentModel.Category("D3D") ]
		[ System.ComponentModel.Browsable(true) ]
		[ System.ComponentModel.Description("Set the update mode of the control.") ]
		public D3dSharedBufferViewer.UpdateModes UpdateMode
		{
			// As with the other properties, a value chosen in the grid reaches the viewer as soon
			// as the setter runs. This class adds no deferral or batching of its own.
			get {return m_Viewer.UpdateMode;}
			set {m_Viewer.UpdateMode = value;}
		}
		
		// *********************************************************************************************************************************************************
		#endregion
	
	}
}
