/*
 * Draws a temporary wire sphere of candidate pipe directions in one Revit view and lets the user
 * pick one with the mouse. The constructor registers the object as a DirectContext3D server and
 * adds it to the active servers. Update then builds the direction set, the model-space line
 * vertices and their screen-space projections, and hooks the viewport window. Mouse moves change
 * the hover index and call the redraw callback, RenderScene draws from that state, and a left
 * click passes the hovered index to the click callback. Escape calls the stop callback, and
 * Dispose removes the hook and the server registration.
 */
#nullable disable

using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace FenbeVel;

/// <summary>Transient spherical wire scoped to its parent view; it is not a document element.</summary>
internal sealed class PipeDirectionGizmo : global::Autodesk.Revit.DB.DirectContext3D.IDirectContext3DServer, global::Autodesk.Revit.DB.ExternalService.IExternalServer, IDisposable
{
	readonly Guid _id = Guid.NewGuid();
	readonly Document _document;
	readonly ElementId _viewId;
	readonly Action<int> _click;
	readonly Action _stop, _redraw;
	readonly global::Autodesk.Revit.DB.ExternalService.MultiServerService _service;
	ViewportInput _input;
	/// <summary>
	/// _vertices holds line-list pairs in this order: the arc segments, one center-to-tip pair per
	/// direction, then one placeholder pair that RenderScene replaces with the hovered ray.
	/// </summary>
	XYZ[] _directions = [], _vertices = [];
	/// <summary>
	/// One row per direction: origin x, origin y, tip x, tip y in screen coordinates, matched by
	/// index with _directions.
	/// </summary>
	double[][] _screen = [];
	XYZ _center;
	double _radius;
	/// <summary>
	/// Volatile because the window hook writes it and RenderScene reads it; -1 means nothing is
	/// hovered.
	/// </summary>
	volatile int _hover = -1;
	int _highlightStart, _arcVertexCount;
	bool _disposed;
	/// <summary>
	/// Read by Update when it builds directions and arcs, and by RenderScene when it colors arcs,
	/// so set it before calling Update.
	/// </summary>
	public bool FullSphere { get; set; }
	public string RenderError { get; private set; }
	public int HoverIndex => _hover;

	public PipeDirectionGizmo(Document document, ElementId viewId, Action<int> click, Action stop,
		Action redraw)
	{
		(_document, _viewId, _click, _stop, _redraw) = (document, viewId, click, stop, redraw);
		_service = (global::Autodesk.Revit.DB.ExternalService.MultiServerService)global::Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(global::Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService);
		_service.AddServer(this);
		// The server is also added to the active list, otherwise Revit never calls RenderScene for
		// it.
		var ids = _service.GetActiveServerIds().ToList(); ids.Add(_id); _service.SetActiveServers(ids);
	}

	public void Update(Autodesk.Revit.UI.UIApplication app, XYZ center, XYZ forward)
	{
		// BasisY is used when forward is almost vertical, because a cross product with a nearly
		// parallel BasisZ would give a near-zero vector.
		_center = center; var seed = Math.Abs(forward.DotProduct(XYZ.BasisZ)) > .99 ? XYZ.BasisY : XYZ.BasisZ;
		var right = seed.CrossProduct(forward).Normalize(); var up = forward.CrossProduct(right).Normalize();
		var directions = new List<XYZ>();
		// The candidates lie on the three great circles in 45° steps. In half mode, vectors behind
		// forward and duplicates are dropped: 5 + 4 + 4 = 13 directions. In full mode only
		// ±forward and duplicates go: 6 + 6 + 4 = 16.
		for(int axis=0; axis<3; axis++)for(int step=0; step<8; step++)
		{
			var a=step*Math.PI/4;
			var v = (axis == 0 ? forward * Math.Cos(a) + right * Math.Sin(a) : axis == 1 ? forward * Math.Cos(a) + up * Math.Sin(a) : right * Math.Cos(a) + up * Math.Sin(a));
			if((FullSphere?Math.Abs(v.DotProduct(forward))>.999:v.DotProduct(forward)<-1e-9)||directions.Any(x=>x.DistanceTo(v)<1e-6)) continue;
			directions.Add(v.Normalize());
		}
		_directions = directions.ToArray();
		Autodesk.Revit.UI.UIView ui = app.ActiveUIDocument.GetOpenUIViews().First(x => x.ViewId == _viewId);
		Rectangle r = ui.GetWindowRectangle(); var view = app.ActiveUIDocument.ActiveView; var c = ui.GetZoomCorners();
		double w = (c[1]-c[0]).DotProduct(view.RightDirection), h = (c[1]-c[0]).DotProduct(view.UpDirection);
		if (r.Right <= r.Left || Math.Abs(w) < 1e-8 || Math.Abs(h) < 1e-8)
			throw new InvalidOperationException("Viewport chưa hiển thị. Khôi phục cửa sổ Revit và chạy lại.");
		// The radius is the model length that spans 100 pixels of window height; for example, h =
		// 50 with a 500-pixel-tall window gives 10.
		_radius = Math.Abs(h) * 100 / (r.Bottom - r.Top);
		// Maps a model point to screen pixels from the zoom corners, and flips y because screen y
		// grows downward.
		Func<XYZ, double[]> Project = p => new double[]{r.Left + (p-c[0]).DotProduct(view.RightDirection)/w*(r.Right-r.Left), r.Bottom - (p-c[0]).DotProduct(view.UpDirection)/h*(r.Bottom-r.Top)};
		var origin=Project(center);
		_screen = _directions.Select(d=>{var q=Project(center+d*_radius);return new[]{origin[0],origin[1],q[0],q[1]};}).ToArray();
		var vertices = new List<XYZ>();
		for (int plane=0; plane<3; plane++)
		{
			// Each step adds one π/48 segment, so 96 steps make a full circle. In half mode the
			// two forward rings use 48 steps starting at -π/2, which gives the front half-circle
			// only.
			int steps=(FullSphere||plane==2)?96:48;
			for (int step=0; step<steps; step++)
			{
				double a=step*Math.PI/48-(plane==2?0:Math.PI/2), b=(step+1)*Math.PI/48-(plane==2?0:Math.PI/2);
				XYZ u=plane==2?right:forward, v=plane==0?right:up;
				vertices.Add(center+(u*Math.Cos(a)+v*Math.Sin(a))*_radius);
				vertices.Add(center+(u*Math.Cos(b)+v*Math.Sin(b))*_radius);
			}
		}
		// The arc counts are 576 in full mode (3 × 192) and 384 in half mode (96 + 96 + 192),
		// which is what ArcColor's index mapping in RenderScene expects.
		_arcVertexCount = vertices.Count;
		foreach(var d in _directions){vertices.Add(center);vertices.Add(center+d*_radius);}
		_highlightStart=vertices.Count;
		// Placeholder pair for the highlighted ray; RenderScene overwrites it with the hovered
		// direction or leaves it out.
		vertices.Add(center);vertices.Add(center+forward*_radius);
		_vertices=vertices.ToArray();
		_hover=-1; _input?.Dispose();
		var handles = new List<nint>();
		// The viewport HWND is found as a child window whose rectangle is within 3 pixels of the
		// UIView rectangle; when several match, the last one enumerated is used.
		EnumChildWindows(app.MainWindowHandle, (handle, _) => {
			GetWindowRect(handle, out RECT rr);
			if (Math.Abs(rr.Left-r.Left) <= 3 && Math.Abs(rr.Top-r.Top) <= 3 && Math.Abs(rr.Right-r.Right) <= 3 && Math.Abs(rr.Bottom-r.Bottom) <= 3)
				handles.Add(handle);
			return true;
		}, nint.Zero);
		if (handles.Count == 0) throw new InvalidOperationException("Không xác định được HWND viewport để chọn hướng an toàn.");
		_input = new ViewportInput(handles.Last(), this);
		app.ActiveUIDocument.RefreshActiveView();
	}

	/// <summary>
	/// The redraw only happens when the index returned by HitRay, called with the value 9, differs
	/// from the current hover.
	/// </summary>
	void Move(int x, int y) { int next = AQPipeDirectionPlanner.HitRay(x, y, _screen, 9); if (next == _hover) return; _hover = next; _redraw(); }

	public void Dispose()
	{
		// The guard makes repeated calls no-ops. The server is removed from the active list before
		// it is unregistered, reversing the constructor.
		if(_disposed)return;_disposed=true;_input?.Dispose();var ids=_service.GetActiveServerIds().Where(x=>x!=_id).ToList();_service.SetActiveServers(ids);_service.RemoveServer(_id);
	}
	/// <summary>
	/// Limits drawing to this gizmo's own view and document, and stops it once disposed.
	/// </summary>
	public bool CanExecute(View view) => !_disposed && view.Document.Equals(_document) && view.Id==_viewId;
	public Outline GetBoundingBox(View view) => new(_center - new XYZ(_radius, _radius, _radius), _center + new XYZ(_radius, _radius, _radius));
	public void RenderScene(View view, Autodesk.Revit.DB.DisplayStyle style)
	{
		// The vertex array and hover index are copied to locals so that one render sees a single
		// snapshot. Without a hover the last two vertices, the placeholder pair, are not drawn.
		var vertices=_vertices; int hover=_hover; int total=hover<0?vertices.Length-2:vertices.Length;
		if (vertices.Length == 0) return;
		try{
			using var vb=new global::Autodesk.Revit.DB.DirectContext3D.VertexBuffer(vertices.Length * global::Autodesk.Revit.DB.DirectContext3D.VertexPositionColored.GetSizeInFloats());
			using var ib=new global::Autodesk.Revit.DB.DirectContext3D.IndexBuffer(vertices.Length);
			using var fmt=new global::Autodesk.Revit.DB.DirectContext3D.VertexFormat(global::Autodesk.Revit.DB.DirectContext3D.VertexFormatBits.PositionColored);
			using var fx=new global::Autodesk.Revit.DB.DirectContext3D.EffectInstance(global::Autodesk.Revit.DB.DirectContext3D.VertexFormatBits.PositionColored);
			vb.Map(vertices.Length * global::Autodesk.Revit.DB.DirectContext3D.VertexPositionColored.GetSizeInFloats());
			var stream=vb.GetVertexStreamPositionColored();
			for(int i=0;i<total;i++)
			{
				bool segment=i>=_highlightStart;
				// The vertex of ray k sits at _arcVertexCount + 2k and + 1, so (i -
				// _arcVertexCount) / 2 recovers k.
				var p = segment && hover >= 0 ? (i % 2 == 0 ? _center : _center + _directions[hover] * _radius) : vertices[i];
				bool highlighted=hover>=0&&i>=_arcVertexCount&&i<_highlightStart&&((i-_arcVertexCount)/2==hover);
				// Each arc ring is given its own color by index: i / 192 in full mode; in half
				// mode i / 96 for the two 96-vertex rings, and ring 2 from index 192.
				var color=segment||highlighted?new ColorWithTransparency(255,170,0,0):i<_arcVertexCount?ArcColor(FullSphere?i/192:i<192?i/96:2):new ColorWithTransparency(155,175,190,0);
				stream.AddVertex(new global::Autodesk.Revit.DB.DirectContext3D.VertexPositionColored(p,color));
			}
			vb.Unmap();
			ib.Map(vertices.Length);var line=ib.GetIndexStreamLine();for(int i=0;i<total;i+=2)line.AddLine(new global::Autodesk.Revit.DB.DirectContext3D.IndexLine(i,i+1));ib.Unmap();
			// Vertex and index counts are both total; total / 2 lines are drawn as a line list.
			global::Autodesk.Revit.DB.DirectContext3D.DrawContext.FlushBuffer(vb,total,ib,total,fmt,fx,global::Autodesk.Revit.DB.DirectContext3D.PrimitiveType.LineList,0,total/2);
		} catch(Exception e){RenderError=e.Message;}
	}
	static ColorWithTransparency ArcColor(int ring) => ring switch { 2 => new ColorWithTransparency(220, 65, 65, 0), 1 => new ColorWithTransparency(55, 175, 85, 0), _ => new ColorWithTransparency(55, 120, 235, 0) };
	public bool UseInTransparentPass(View view) => false;
	public bool UsesHandles() => false;
	public Guid GetServerId() => _id;
	public global::Autodesk.Revit.DB.ExternalService.ExternalServiceId GetServiceId() => global::Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService;
	public string GetName() => "FenbeVel Pipe Direction Gizmo"; public string GetDescription() => "Transient endpoint wire sphere"; public string GetVendorId() => "MELLALOR"; public string GetApplicationId() => "FenbeVel"; public string GetSourceId() => "PipeDirection";
	/// <summary>
	/// Converts the index passed to the click callback back to a model direction.
	/// </summary>
	public XYZ Direction(int index) => _directions[index];

	/// <summary>
	/// Subclasses the viewport window to track the mouse and take clicks, and catches Escape both
	/// through a message filter and by polling.
	/// </summary>
	sealed class ViewportInput : System.Windows.Forms.NativeWindow, System.Windows.Forms.IMessageFilter, IDisposable
	{
		readonly PipeDirectionGizmo _owner;
		readonly nint _root;
		readonly DispatcherTimer _escapeTimer;
		public ViewportInput(nint handle, PipeDirectionGizmo owner)
		{
			// Flag 2 asks GetAncestor for the root window, which is later compared with the
			// foreground window so that Escape counts only while Revit is active.
			_owner=owner;AssignHandle(handle);_root=GetAncestor(handle,2);
			System.Windows.Forms.Application.AddMessageFilter(this);
			_escapeTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(40)};_escapeTimer.Tick+=CheckEscape;_escapeTimer.Start();
		}
		void CheckEscape(object sender, EventArgs args)
		{
			// The high bit of GetAsyncKeyState means the key is down now; polling every 40 ms
			// catches Escape even when no key message reaches the filter.
			if (GetForegroundWindow() == _root && (GetAsyncKeyState(0x1B) & 0x8000) != 0) _owner._stop();
		}
		public bool PreFilterMessage(ref System.Windows.Forms.Message message)
		{
			const int WM_KEYDOWN = 0x0100;
			if (message.Msg == WM_KEYDOWN && message.WParam.ToInt32() == 27 && GetForegroundWindow() == _root)
			{
				_owner._stop();return true;
			}
			return false;
		}
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// Control.MousePosition gives screen coordinates, the same space as _screen; the move
			// is still passed on to the viewport.
			if (m.Msg == 0x200) { var p = System.Windows.Forms.Control.MousePosition; _owner.Move(p.X, p.Y); }
			if (m.Msg == 0x201 && _owner._hover >= 0) { _owner._click(_owner._hover); return; }
			// The button-up of a click that picked a direction is swallowed too, so the viewport
			// sees neither half of it.
			if (m.Msg == 0x202 && _owner._hover >= 0) return;
			if (m.Msg == 0x100 && m.WParam.ToInt32() == 27) { _owner._stop(); return; }
			base.WndProc(ref m);
		}
		public void Dispose()
		{
			_escapeTimer.Stop();_escapeTimer.Tick-=CheckEscape;
			System.Windows.Forms.Application.RemoveMessageFilter(this);
			// Detaches the subclass. Update calls Dispose before hooking again, so only one hook
			// exists at a time.
			ReleaseHandle();
		}
	}

	[DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool EnumChildWindows(nint parent, EnumProc callback, nint param);
	[DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool GetWindowRect(nint handle, out RECT rect);
	[DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)] static extern bool InvalidateRect(nint handle, nint rect, bool erase);
	[DllImport("user32.dll")] static extern nint GetAncestor(nint handle, uint flags);
	[DllImport("user32.dll")] static extern nint GetForegroundWindow();
	[DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
	delegate bool EnumProc(nint handle, nint param);
	/// <summary>
	/// Matches the Win32 RECT layout that GetWindowRect fills.
	/// </summary>
	struct RECT { public int Left, Top, Right, Bottom; }
}
