/*
 * Hosts a 3D model viewer as a Win32 child window inside WPF and draws it with OpenGL. A MeshModel
 * is uploaded once into vertex and index buffers, plus two small per-item texture buffers for
 * state and colour. Later selection, visibility and colour changes rewrite only those per-item
 * buffers, then Invalidate posts a repaint that ends in Render. Picking draws item ids into an
 * offscreen framebuffer and reads the pixels back. Camera state is eye, target, yaw and pitch;
 * Win32 timers drive walking, animated flights and orbits, and restore full detail after movement.
 * GL calls run after this window's context has been made current.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using QUANOVIO.Shared;

namespace App.Geometry
{
    /// <summary>Vista 3D del modello disegnata con OpenGL in una finestra Win32 ospitata in WPF.</summary>
    internal sealed class ViewportHost : HwndHost
    {
        /// <summary>Sorgente del disegno</summary>
        private MeshModel? scene;
        /// <summary>
        /// Raised after the scene, selection, visibility, section box or restored camera changes.
        /// Plain orbit, pan, zoom, look and walk moves do not raise it.
        /// </summary>
        public Action? ViewChanged;
        /// <summary>
        /// Carries status text from ShowStatus, used when a hide or isolate command runs with
        /// nothing selected.
        /// </summary>
        public Action<string>? StatusMessage;
        /// <summary>Carattere battuto nella viewport</summary>
        public Action<char>? CharTyped;
        /// <summary>Tasti funzione premuti nella viewport</summary>
        public Action<int>? FunctionKeyPressed;
        /// <summary>
        /// Raised on right-button release in Start mode once the selection is non-empty. An
        /// unselected item under the cursor has been selected by then.
        /// </summary>
        public Action? SelectionClicked;
        /// <summary>Tetto in triangoli disegnati mentre la vista si muove</summary>
        private const int TriangleLimit = 1500000;
        /// <summary>Il tetto è attivo</summary>
        private bool reducedDetail;
        /// <summary>
        /// Interaction mode. In Start a left drag draws a rubber band and right clicks are handled.
        /// In StartAlt a left click picks a measurement point. In End a left drag looks around and
        /// the walk keys move the camera.
        /// </summary>
        private LinkKind mode;
        /// <summary>
        /// Raised by SetMode only when the mode actually changes.
        /// </summary>
        public Action? ModeChanged;
        /// <summary>
        /// Receives measurement text: a prompt after the first point, then the total length and the
        /// absolute X, Y and Z differences after the second.
        /// </summary>
        public Action<string>? MeasureTextReported;
        /// <summary>Primo estremo della misura</summary>
        private Vector3D? measureStart;
        /// <summary>Secondo estremo della misura</summary>
        private Vector3D? measureEnd;
        /// <summary>
        /// Time of the previous walk step. The next step uses the gap since then, capped at 0.1 s,
        /// so a late timer message cannot cause a large jump.
        /// </summary>
        private DateTime lastWalkTick;
        /// <summary>
        /// GL buffer and its texture-buffer view holding four colour bytes per item. DrawMesh binds
        /// the texture to unit 1.
        /// </summary>
        private uint colorBuffer;
        private uint colorTexture;
        /// <summary>
        /// Program that paints the background gradient. A zero value makes DrawBackground skip.
        /// </summary>
        private uint backgroundProgram;
        /// <summary>
        /// When true, boxMin and boxMax go to the mesh program and are drawn with handles. They
        /// also filter IsItemInBox and clip FitToSelection and PivotCenter.
        /// </summary>
        private bool boxOn;
        /// <summary>
        /// Camera position. The view direction comes only from yaw and pitch (Fwd), not from
        /// target; ViewProjection aims LookAt at eye + Fwd. Target is the reference point for
        /// orbit, pan and zoom.
        /// </summary>
        private Vector3D eye;
        /// <summary>Angolo azimutale</summary>
        private double yaw;
        /// <summary>Elevazione</summary>
        private double pitch;
        /// <summary>Angolo di campo verticale (45°)</summary>
        private const double FieldOfView = 0.7853981633974483;
        /// <summary>Bersaglio dell'orbita</summary>
        private Vector3D target;
        /// <summary>
        /// Child window, its device context and the GL context. DestroyWindowCore releases them in
        /// reverse order of creation.
        /// </summary>
        private nint windowHandle;
        private nint deviceContext;
        private nint glContext;
        /// <summary>
        /// Programs for shaded mesh and for flat-colour lines and points. The box, measurement,
        /// rubber band, Home icon and cube highlight all reuse lineProgram.
        /// </summary>
        private uint meshProgram;
        private uint lineProgram;
        /// <summary>
        /// Scene objects created by UploadScene and deleted by DeleteSceneBuffers. Zero means the
        /// object does not exist.
        /// </summary>
        private uint meshVao;
        private uint vertexBuffer;
        private uint indexBuffer;
        /// <summary>
        /// Per-item state bytes copied from itemState into a GL buffer. Its texture-buffer view is
        /// bound to texture unit 0 when the mesh is drawn.
        /// </summary>
        private uint stateBuffer;
        private uint stateTexture;
        /// <summary>
        /// Shared VAO and VBO for small overlay geometry. The VBO is refilled by DrawDynamic,
        /// DrawBox and DrawRubberBand on every call.
        /// </summary>
        private uint dynamicVao;
        private uint dynamicVbo;
        /// <summary>
        /// Offscreen framebuffer for id picking, with colour and depth renderbuffers. pickWidth and
        /// pickHeight record the size it was built for, so EnsurePickFramebuffer rebuilds it after
        /// a resize.
        /// </summary>
        private uint pickFramebuffer;
        private uint pickColorBuffer;
        private uint pickDepthBuffer;
        private int pickWidth;
        private int pickHeight;
        /// <summary>
        /// Number of indices uploaded, three per triangle. This is why TriangleLimit is compared
        /// against it times three.
        /// </summary>
        private int indexCount;
        /// <summary>
        /// Set only after function loading and program compilation finish without error. Render,
        /// Pick, SelectInRectangle and the buffer updates return early while it is false.
        /// </summary>
        private bool glReady;
        /// <summary>
        /// Failure text exposed through GlError. It stays null after a successful InitGl.
        /// </summary>
        private string? glError;
        private readonly bool hasRevit;
        /// <summary>
        /// Set when a new scene arrives. The first WM_SIZE larger than 50×50 pixels clears it and
        /// calls ResetView, so the model is framed with the real aspect ratio.
        /// </summary>
        private bool fitOnResize;
        /// <summary>
        /// Static reference to the delegate whose function pointer went into the window class. It
        /// keeps the delegate reachable for the garbage collector as long as the class exists.
        /// </summary>
        private static WndProcFn? windowProc;
        /// <summary>La classe di finestra si registra una volta per programma</summary>
        private static bool classRegistered;
        /// <summary>
        /// True while a Start-mode left drag is in progress; Render then draws the rectangle.
        /// </summary>
        private bool rubberBandActive;
        /// <summary>
        /// Start and end eye and target of the animated flight that AnimateTick steps on timer 4.
        /// </summary>
        private Vector3D flyEyeFrom;
        private Vector3D flyEyeTo;
        private Vector3D flyTargetFrom;
        private Vector3D flyTargetTo;
        private DateTime flyStart;
        /// <summary>
        /// Last cursor position seen, used for per-message deltas. downX and downY are the
        /// left-press position, used for the drag threshold and as the rubber band's fixed corner.
        /// </summary>
        private int lastMouseX;
        private int lastMouseY;
        private int downX;
        private int downY;
        /// <summary>
        /// Button and drag flags. dragging becomes true once the cursor is more than 4 pixels
        /// (Manhattan distance) from the press point.
        /// </summary>
        private bool leftDown;
        private bool middleDown;
        private bool dragging;
        private const string MeshVertexShader = "#version 330\nlayout(location=0) in vec3 aPos;\nlayout(location=1) in vec4 aCol;\nlayout(location=2) in uint aObj;\nuniform mat4 uMVP;\nuniform usamplerBuffer uState;\nuniform usamplerBuffer uOver;\nuniform int uPass;\nout vec3 vPos; out vec4 vCol; flat out uint vObj; flat out uint vSt;\nvoid main(){\n  uint st = texelFetch(uState, int(aObj)).r;\n  uvec4 ov = texelFetch(uOver, int(aObj));\n  vec4 c = aCol;\n  if ((ov.a & 128u) != 0u) c.rgb = vec3(ov.rgb) / 255.0;\n  uint tp = ov.a & 127u;\n  if (tp > 0u) c.a = max(0.04, 1.0 - float(tp) / 100.0);\n  vSt = st; vObj = aObj; vCol = c; vPos = aPos;\n  bool tr = c.a < 0.98;\n  bool skip = (st & 1u) != 0u || (uPass == 0 && tr) || (uPass == 1 && !tr) || (uPass == 2 && tp >= 80u);\n  gl_Position = skip ? vec4(0.0, 0.0, 2.0, 1.0) : uMVP * vec4(aPos, 1.0);\n}";
        private const string MeshFragmentShader = "#version 330\nin vec3 vPos; in vec4 vCol; flat in uint vObj; flat in uint vSt;\nuniform vec3 uEye; uniform int uBox; uniform vec3 uBMin; uniform vec3 uBMax; uniform int uPass;\nout vec4 o;\nvoid main(){\n  if (uBox == 1 && (any(lessThan(vPos, uBMin)) || any(greaterThan(vPos, uBMax)))) discard;\n  if (uPass == 2) { uint id = vObj + 1u; o = vec4(float(id & 255u), float((id >> 8) & 255u), float((id >> 16) & 255u), 255.0) / 255.0; return; }\n  vec3 n = normalize(cross(dFdx(vPos), dFdy(vPos)));\n  float d = abs(dot(n, normalize(uEye - vPos)));\n  vec3 c = vCol.rgb * (0.40 + 0.60 * d);\n  if ((vSt & 2u) != 0u) c = mix(c, vec3(0.12, 0.55, 1.0), 0.62);\n  o = vec4(c, uPass == 1 ? max(vCol.a, 0.04) : 1.0);\n}";
        private const string BackgroundVertexShader = "#version 330\nlayout(location=0) in vec3 aPos;\nout float vY;\nvoid main(){ vY = aPos.y * 0.5 + 0.5; gl_Position = vec4(aPos.xy, 0.999, 1.0); }";
        private const string BackgroundFragmentShader = "#version 330\nin float vY; uniform vec4 uTop; uniform vec4 uBot; out vec4 o;\nvoid main(){ o = mix(uBot, uTop, vY); }";
        private const string LineVertexShader = "#version 330\nlayout(location=0) in vec3 aPos;\nuniform mat4 uMVP;\nvoid main(){ gl_Position = uMVP * vec4(aPos, 1.0); }";
        private const string LineFragmentShader = "#version 330\nuniform vec4 uColor; out vec4 o;\nvoid main(){ o = uColor; }";
        /// <summary>Lato del cubo vista</summary>
        private const int CubeSize = 96;
        private const int CubeMargin = 12;
        private const int HomeSize = 18;
        private const double CubeFaceLimit = 0.6;
        /// <summary>
        /// View cube objects built by InitViewCube. If that fails cubeReady stays false, which
        /// hides the cube and Home button and disables their hit tests.
        /// </summary>
        private uint cubeProgram;
        private uint cubeVao;
        private uint cubeVbo;
        private bool cubeReady;
        /// <summary>
        /// True when the left press started on the cube. A drag then orbits; a release without drag
        /// flies to the clicked face.
        /// </summary>
        private bool cubeDrag;
        /// <summary>
        /// Face, edge or corner under the cursor, as a sign per axis (-1, 0 or 1) from HitCube.
        /// cubeHover says whether anything is highlighted.
        /// </summary>
        private int hoverX;
        private int hoverY;
        private int hoverZ;
        private bool cubeHover;
        private bool homeHover;
        /// <summary>
        /// Set by GoHome so that OrbitTick calls FitVisible when the orbit ends.
        /// </summary>
        private bool fitAfterOrbit;
        /// <summary>
        /// Animated orbit from one yaw and pitch to another at a fixed distance around target,
        /// stepped by OrbitTick on timer 3.
        /// </summary>
        private double orbitYawFrom;
        private double orbitYawTo;
        private double orbitPitchFrom;
        private double orbitPitchTo;
        private double orbitDistance;
        private DateTime orbitStart;
        private const string FlatVertexShader = "#version 330\nlayout(location=0) in vec3 aPos;\nlayout(location=1) in vec2 aUv;\nuniform mat4 uMVP;\nout vec2 vUv;\nvoid main(){ vUv = aUv; gl_Position = uMVP * vec4(aPos, 1.0); }";
        private const string FlatFragmentShader = "#version 330\nin vec2 vUv; uniform sampler2D uTex; out vec4 o;\nvoid main(){ o = texture(uTex, vUv); }";

        /// <summary>
        /// Win32 entry points for creating the child window, focus, mouse capture, repaint, timers
        /// and reading modifier keys.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterClassEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern ushort RegisterClassEx(ref WindowClassInfo windowClass);
        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        private static extern bool DestroyWindow(nint hWnd);
        [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
        private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);
        [DllImport("user32.dll", EntryPoint = "InvalidateRect")]
        private static extern bool InvalidateRect(nint hWnd, nint rect, bool erase);
        [DllImport("user32.dll", EntryPoint = "ValidateRect")]
        private static extern bool ValidateRect(nint hWnd, nint rect);
        [DllImport("user32.dll", EntryPoint = "SetFocus")]
        private static extern nint SetFocus(nint hWnd);
        [DllImport("user32.dll", EntryPoint = "SetCapture")]
        private static extern nint SetCapture(nint hWnd);
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll", EntryPoint = "ScreenToClient")]
        private static extern bool ScreenToClient(nint hWnd, ref ClientPoint point);
        [DllImport("user32.dll", EntryPoint = "LoadCursor")]
        private static extern nint LoadCursor(nint instance, int cursorName);
        [DllImport("user32.dll", EntryPoint = "SetTimer")]
        private static extern nint SetTimer(nint hWnd, nint id, uint elapse, nint timerProc);
        [DllImport("user32.dll", EntryPoint = "KillTimer")]
        private static extern bool KillTimer(nint hWnd, nint id);
        [DllImport("user32.dll", EntryPoint = "GetKeyState")]
        private static extern short GetKeyState(int virtualKey);
        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern nint GetModuleHandle(string? moduleName);
        /// <summary>
        /// Imported directly from opengl32.dll rather than through GlNative. It sets the point size
        /// of box handles and measurement points.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glPointSize")]
        private static extern void PointSize(float size);

        /// <summary>
        /// Returns the live selection set through a read-only interface, so callers see later
        /// changes.
        /// </summary>
        public System.Collections.Generic.IReadOnlyCollection<int> Selection
        {
            get
            {
                return this.selection;
            }
        }
        public MeshModel? Scene
        {
            get
            {
                return this.scene;
            }
        }
        public LinkKind Mode
        {
            get
            {
                return this.mode;
            }
            private set
            {
                this.mode = value;
            }
        }
        public bool BoxOn
        {
            get
            {
                return this.boxOn;
            }
            private set
            {
                this.boxOn = value;
            }
        }

        /// <summary>Stato per elemento: bit 1 nascosto, bit 2 selezionato</summary>
        private byte[] itemState = new byte[1];
        /// <summary>
        /// Selected item indices. Methods that change the selection also set or clear bit 2 of
        /// itemState to match.
        /// </summary>
        private readonly HashSet<int> selection = new HashSet<int>();
        /// <summary>
        /// Virtual-key codes of the walk keys currently held. WalkTick stops its timer when the set
        /// is empty.
        /// </summary>
        private readonly HashSet<int> pressedKeys = new HashSet<int>();
        /// <summary>Colori per elemento, 4 byte ciascuno</summary>
        private byte[] itemColors = new byte[4];
        /// <summary>
        /// Section box corners in model units, in X, Y, Z order.
        /// </summary>
        private readonly float[] boxMin = new float[3];
        private readonly float[] boxMax = new float[3];
        /// <summary>
        /// Client size in pixels, never below 1, so aspect ratios and pixel-to-NDC divisions stay
        /// finite.
        /// </summary>
        private int viewWidth = 1;
        private int viewHeight = 1;
        /// <summary>
        /// Background gradient colours as RGB values from 0 to 1, for the top and the bottom of the
        /// view.
        /// </summary>
        private float[] gradientTop = { 0.235f, 0.255f, 0.29f };
        private float[] gradientBottom = { 0.095f, 0.102f, 0.115f };
        /// <summary>
        /// Index 0 to 5 of the box handle that is hovered or being dragged, or -1 for none. Either
        /// one is drawn in blue.
        /// </summary>
        private int hoverHandle = -1;
        private int dragHandle = -1;
        /// <summary>
        /// One label texture per cube face, in CubeFaces order.
        /// </summary>
        private readonly uint[] cubeTextures = new uint[6];

        public ViewportHost(bool hasRevit)
        {
            this.hasRevit = hasRevit;
        }

        /// <summary>
        /// Registers the window class on first use and creates the child window at a placeholder
        /// size of 100×100; WM_SIZE supplies the real size. GL is initialised on the new window
        /// before the handle is returned to WPF.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef parent)
        {
            if (!ViewportHost.classRegistered)
            {
                // The class procedure is plain DefWindowProc. The handling in the WndProc override
                // below is reached through HwndHost.
                ViewportHost.windowProc = ViewportHost.DefWindowProc;
                WindowClassInfo info = default(WindowClassInfo);
                info.Size = Marshal.SizeOf(typeof(WindowClassInfo));
                // Style 43 is CS_VREDRAW, CS_HREDRAW, CS_DBLCLKS and CS_OWNDC. CS_DBLCLKS makes
                // the double-click messages handled in WndProc arrive, and CS_OWNDC gives the
                // window a private device context for the GL context.
                info.Style = 43u;
                info.WndProc = Marshal.GetFunctionPointerForDelegate<WndProcFn>(ViewportHost.windowProc);
                info.Instance = ViewportHost.GetModuleHandle(null);
                // 32512 is IDC_ARROW, the standard arrow cursor.
                info.Cursor = ViewportHost.LoadCursor(IntPtr.Zero, 32512);
                info.ClassName = global::Resources.Strings.CmQ();
                ViewportHost.RegisterClassEx(ref info);
                ViewportHost.classRegistered = true;
            }
            // Style 0x56000000 is WS_CHILD, WS_VISIBLE, WS_CLIPSIBLINGS and WS_CLIPCHILDREN.
            // HwndHost needs a child of the given parent.
            this.windowHandle = ViewportHost.CreateWindowEx(0u, global::Resources.Strings.CmQ(), global::Resources.Strings.p(), 1442840576u, 0, 0, 100, 100, parent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            this.InitGl();
            return new HandleRef(this, this.windowHandle);
        }

        /// <summary>
        /// Makes the context current so the scene buffers can be deleted, then releases the context
        /// and the DC. Any exception is swallowed, so DestroyWindow still runs.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            try
            {
                if (this.glContext != IntPtr.Zero)
                {
                    GlNative.MakeCurrent(this.deviceContext, this.glContext);
                    this.DeleteSceneBuffers();
                    GlNative.MakeCurrent(IntPtr.Zero, IntPtr.Zero);
                    GlNative.DeleteContext(this.glContext);
                }
                if (this.deviceContext != IntPtr.Zero)
                {
                    GlNative.ReleaseDC(this.windowHandle, this.deviceContext);
                }
            }
            catch
            {
            }
            ViewportHost.DestroyWindow(hwnd.Handle);
        }

        /// <summary>
        /// Chooses a pixel format, creates and binds a context, loads GL function pointers and
        /// compiles the programs. On failure it records a message in glError and leaves glReady
        /// false, so the viewport stays blank instead of throwing.
        /// </summary>
        private void InitGl()
        {
            try
            {
                this.deviceContext = GlNative.GetDC(this.windowHandle);
                GlNative.PixelFormatDescriptor descriptor = default(GlNative.PixelFormatDescriptor);
                descriptor.Size = (ushort)Marshal.SizeOf(typeof(GlNative.PixelFormatDescriptor));
                descriptor.Version = 1;
                // Flags 37 are PFD_DRAW_TO_WINDOW, PFD_SUPPORT_OPENGL and PFD_DOUBLEBUFFER; pixel
                // type 0 is RGBA. Double buffering is what SwapBuffers at the end of Render relies
                // on.
                descriptor.Flags = 37u;
                descriptor.PixelType = 0;
                descriptor.ColorBits = 32;
                descriptor.DepthBits = 24;
                descriptor.StencilBits = 8;
                int format = GlNative.ChoosePixelFormat(this.deviceContext, ref descriptor);
                GlNative.SetPixelFormat(this.deviceContext, format, ref descriptor);
                this.glContext = GlNative.CreateContext(this.deviceContext);
                GlNative.MakeCurrent(this.deviceContext, this.glContext);
                // Function pointers can only be loaded while a context is current. A non-null
                // result is an error text and ends initialisation here.
                string? loadError = GlNative.LoadFunctions();
                if (loadError != null)
                {
                    this.glError = Lang.T(global::Resources.Strings.Cmq() + loadError + global::Resources.Strings.VP(), global::Resources.Strings.CmR() + loadError + global::Resources.Strings.VP());
                    return;
                }
                this.meshProgram = GlNative.CompileProgram(global::Resources.Strings.Cmr(), global::Resources.Strings.CmS());
                this.lineProgram = GlNative.CompileProgram(global::Resources.Strings.Cms(), global::Resources.Strings.CmT());
                this.backgroundProgram = GlNative.CompileProgram(global::Resources.Strings.Cmt(), global::Resources.Strings.CmU());
                // The cube is built before glReady is set. Its own failure only disables the cube
                // and Home button.
                this.InitViewCube();
                // The overlay VAO has a single attribute: three floats per vertex with a 12-byte
                // stride. Every array passed to DrawDynamic follows that layout.
                this.dynamicVao = GlNative.GenerateName(GlNative.GenVertexArraysFn);
                this.dynamicVbo = GlNative.GenerateName(GlNative.GenBuffersFn);
                GlNative.BindVertexArrayFn(this.dynamicVao);
                GlNative.BindBufferFn(34962u, this.dynamicVbo);
                GlNative.EnableVertexAttribArrayFn(0u);
                GlNative.VertexAttribPointerFn(0u, 3, 5126u, false, 12, IntPtr.Zero);
                GlNative.BindVertexArrayFn(0u);
                this.glReady = true;
                // A scene set before the window existed is uploaded now, because SetScene only
                // uploads once glReady is true.
                if (this.scene != null)
                {
                    this.UploadScene();
                }
            }
            catch (Exception ex)
            {
                this.glError = ex.Message;
            }
        }

        /// <summary>
        /// Replaces the model. With keepState, hidden flags and the selection carry over to items
        /// whose ItemKey matches an item of the previous model. Otherwise the selection and box are
        /// cleared and the camera is reset. In both cases the per-item arrays are reallocated for
        /// the new item count and the measurement is cleared.
        /// </summary>
        public void SetScene(MeshModel model, bool keepState)
        {
            MeshModel? previous = this.scene;
            byte[] previousState = this.itemState;
            this.scene = model;
            // Both arrays keep at least one entry even for an empty model. The new colour array
            // starts as all-zero bytes.
            this.itemState = new byte[Math.Max(1, model.Bounds.Count)];
            this.itemColors = new byte[Math.Max(1, model.Bounds.Count) * 4];
            this.measureStart = this.measureEnd = null;
            if (keepState && previous != null)
            {
                // Maps each previous item's key to its old index. If two items share a key, the
                // later index wins.
                Dictionary<string, int> previousIndex = new Dictionary<string, int>();
                for (int i = 0; i < previous.Bounds.Count; i++)
                {
                    previousIndex[ViewportHost.ItemKey(previous, i)] = i;
                }
                HashSet<int> keptSelection = new HashSet<int>();
                for (int i = 0; i < model.Bounds.Count; i++)
                {
                    int oldIndex;
                    // The length guard skips any old index that lies past the previous state
                    // array.
                    if (previousIndex.TryGetValue(ViewportHost.ItemKey(model, i), out oldIndex) && oldIndex < previousState.Length)
                    {
                        // Only the hidden bit carries over; the selected bit is set again below
                        // from the remapped selection. Example: old item 7, hidden and selected,
                        // becomes new item 3. It gets state 1 here and state 3 once the loop below
                        // adds bit 2.
                        this.itemState[i] = (byte)(previousState[oldIndex] & 1);
                        if (this.selection.Contains(oldIndex))
                        {
                            keptSelection.Add(i);
                        }
                    }
                }
                // Old indices are replaced by new ones. Selected items with no match in the new
                // model drop out of the selection.
                this.selection.Clear();
                foreach (int index in keptSelection)
                {
                    this.selection.Add(index);
                    this.itemState[index] |= 2;
                }
            }
            else
            {
                // For a fresh scene the view is framed now and framed again on the first large
                // WM_SIZE, because the window may still be at its creation size.
                this.selection.Clear();
                this.BoxOn = false;
                this.ResetView();
                this.fitOnResize = true;
            }
            // Uploads immediately when GL is up; otherwise InitGl uploads later.
            if (this.glReady)
            {
                GlNative.MakeCurrent(this.deviceContext, this.glContext);
                this.UploadScene();
            }
            this.Invalidate();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Builds a match key from the source part's Code (or its Title when Code is null), its
        /// Path and the item's FirstKey, joined by a separator string. SetScene uses it to carry
        /// state across a reload.
        /// </summary>
        private static string ItemKey(MeshModel model, int index)
        {
            PartBounds part = model.Bounds[index];
            return (model.Sources[part.PartIndex].Code ?? model.Sources[part.PartIndex].Title) + global::Resources.Strings.gS() + model.Sources[part.PartIndex].Path + global::Resources.Strings.gS() + part.FirstKey.ToString();
        }

        /// <summary>
        /// Deletes whichever scene objects exist, then zeroes every name so a repeated call deletes
        /// nothing twice. UploadScene relies on zero meaning absent.
        /// </summary>
        private void DeleteSceneBuffers()
        {
            if (this.meshVao != 0u)
            {
                GlNative.DeleteVertexArraysFn(1, new uint[] { this.meshVao });
            }
            if (this.vertexBuffer != 0u)
            {
                GlNative.DeleteBuffersFn(1, new uint[] { this.vertexBuffer });
            }
            if (this.indexBuffer != 0u)
            {
                GlNative.DeleteBuffersFn(1, new uint[] { this.indexBuffer });
            }
            if (this.stateBuffer != 0u)
            {
                GlNative.DeleteBuffersFn(1, new uint[] { this.stateBuffer });
            }
            if (this.stateTexture != 0u)
            {
                GlNative.DeleteTextures(1, new uint[] { this.stateTexture });
            }
            if (this.colorBuffer != 0u)
            {
                GlNative.DeleteBuffersFn(1, new uint[] { this.colorBuffer });
            }
            if (this.colorTexture != 0u)
            {
                GlNative.DeleteTextures(1, new uint[] { this.colorTexture });
            }
            this.meshVao = this.vertexBuffer = this.indexBuffer = this.stateBuffer = this.stateTexture = this.colorBuffer = this.colorTexture = 0u;
        }

        /// <summary>
        /// Requires a current context and a non-null scene. Recreates all scene objects: the VAO
        /// with its vertex and index buffers, then the per-item state and colour texture buffers.
        /// </summary>
        private void UploadScene()
        {
            this.DeleteSceneBuffers();
            MeshModel model = this.scene!;
            this.meshVao = GlNative.GenerateName(GlNative.GenVertexArraysFn);
            GlNative.BindVertexArrayFn(this.meshVao);
            this.vertexBuffer = GlNative.GenerateName(GlNative.GenBuffersFn);
            GlNative.BindBufferFn(34962u, this.vertexBuffer);
            // 34962 is GL_ARRAY_BUFFER and 35044 is GL_STATIC_DRAW. Storage for all vertex bytes
            // is allocated first with no data, then filled chunk by chunk, so the model never
            // needs one contiguous array.
            GlNative.BufferDataFn(34962u, (nint)model.Vertices.Length, IntPtr.Zero, 35044u);
            long vertexOffset = 0L;
            foreach (byte[] chunk in model.Vertices.Chunks)
            {
                // Each chunk is pinned only while its bytes are copied, so the GC cannot move it
                // while GL reads the pointer.
                GCHandle pin = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                try
                {
                    GlNative.BufferSubDataFn(34962u, (nint)vertexOffset, (nint)chunk.Length, pin.AddrOfPinnedObject());
                }
                finally
                {
                    pin.Free();
                }
                vertexOffset += chunk.Length;
            }
            // Each vertex is 20 bytes. Attribute 0 is three floats at offset 0. Attribute 1 is
            // four normalised unsigned bytes at offset 12. Attribute 2 is one unsigned integer at
            // offset 16, passed with the integer pointer call so the shader receives it
            // unconverted. SnapToVertex reads positions with the same 20-byte stride.
            GlNative.EnableVertexAttribArrayFn(0u);
            GlNative.VertexAttribPointerFn(0u, 3, 5126u, false, 20, IntPtr.Zero);
            GlNative.EnableVertexAttribArrayFn(1u);
            GlNative.VertexAttribPointerFn(1u, 4, 5121u, true, 20, 12);
            GlNative.EnableVertexAttribArrayFn(2u);
            GlNative.VertexAttribIPointerFn(2u, 1, 5125u, 20, 16);
            this.indexBuffer = GlNative.GenerateName(GlNative.GenBuffersFn);
            // 34963 is GL_ELEMENT_ARRAY_BUFFER. Binding it while the mesh VAO is bound records the
            // index buffer in that VAO.
            GlNative.BindBufferFn(34963u, this.indexBuffer);
            // Triangles.Count counts indices. Each is 4 bytes, matching 5125 (GL_UNSIGNED_INT) in
            // DrawElements.
            GlNative.BufferDataFn(34963u, (nint)(model.Triangles.Count * 4L), IntPtr.Zero, 35044u);
            long indexOffset = 0L;
            foreach (uint[] chunk in model.Triangles.Chunks)
            {
                GCHandle pin = GCHandle.Alloc(chunk, GCHandleType.Pinned);
                try
                {
                    GlNative.BufferSubDataFn(34963u, (nint)indexOffset, (nint)(chunk.Length * 4L), pin.AddrOfPinnedObject());
                }
                finally
                {
                    pin.Free();
                }
                indexOffset += chunk.Length * 4L;
            }
            // DrawElements takes an int count, hence the cast.
            this.indexCount = (int)model.Triangles.Count;
            GlNative.BindVertexArrayFn(0u);
            // 35882 is GL_TEXTURE_BUFFER and 35048 is GL_DYNAMIC_DRAW. The state bytes are exposed
            // as an R8UI texture (33330), one unsigned byte per item.
            this.stateBuffer = GlNative.GenerateName(GlNative.GenBuffersFn);
            GlNative.BindBufferFn(35882u, this.stateBuffer);
            GCHandle statePin = GCHandle.Alloc(this.itemState, GCHandleType.Pinned);
            try
            {
                GlNative.BufferDataFn(35882u, this.itemState.Length, statePin.AddrOfPinnedObject(), 35048u);
            }
            finally
            {
                statePin.Free();
            }
            uint[] stateNames = new uint[1];
            GlNative.GenTextures(1, stateNames);
            this.stateTexture = stateNames[0];
            GlNative.BindTexture(35882u, this.stateTexture);
            GlNative.TexBufferFn(35882u, 33330u, this.stateBuffer);
            // The colours become an RGBA8UI texture buffer (36220), four unsigned bytes per item.
            this.colorBuffer = GlNative.GenerateName(GlNative.GenBuffersFn);
            GlNative.BindBufferFn(35882u, this.colorBuffer);
            GCHandle colorPin = GCHandle.Alloc(this.itemColors, GCHandleType.Pinned);
            try
            {
                GlNative.BufferDataFn(35882u, this.itemColors.Length, colorPin.AddrOfPinnedObject(), 35048u);
            }
            finally
            {
                colorPin.Free();
            }
            uint[] colorNames = new uint[1];
            GlNative.GenTextures(1, colorNames);
            this.colorTexture = colorNames[0];
            GlNative.BindTexture(35882u, this.colorTexture);
            GlNative.TexBufferFn(35882u, 36220u, this.colorBuffer);
        }

        /// <summary>
        /// Takes new per-item colours only when the array has exactly four bytes per item; null,
        /// any other length, or no scene are ignored. The array is kept by reference, so later
        /// edits by the caller reach GL only on the next call or upload.
        /// </summary>
        public void SetItemColors(byte[] colors)
        {
            if (this.scene == null || colors == null || colors.Length != this.itemColors.Length)
            {
                return;
            }
            this.itemColors = colors;
            if (!this.glReady || this.colorBuffer == 0u)
            {
                return;
            }
            GlNative.MakeCurrent(this.deviceContext, this.glContext);
            GlNative.BindBufferFn(35882u, this.colorBuffer);
            GCHandle pin = GCHandle.Alloc(this.itemColors, GCHandleType.Pinned);
            try
            {
                GlNative.BufferSubDataFn(35882u, IntPtr.Zero, this.itemColors.Length, pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Rewrites the whole state buffer from itemState and repaints. Does nothing before GL is
        /// ready or before a scene is uploaded.
        /// </summary>
        private void UploadItemState()
        {
            if (!this.glReady || this.stateBuffer == 0u)
            {
                return;
            }
            GlNative.MakeCurrent(this.deviceContext, this.glContext);
            GlNative.BindBufferFn(35882u, this.stateBuffer);
            GCHandle pin = GCHandle.Alloc(this.itemState, GCHandleType.Pinned);
            try
            {
                GlNative.BufferSubDataFn(35882u, IntPtr.Zero, this.itemState.Length, pin.AddrOfPinnedObject());
            }
            finally
            {
                pin.Free();
            }
            this.Invalidate();
        }

        /// <summary>
        /// Marks the whole client area for repaint without erasing. The WM_PAINT that follows calls
        /// Render, and several calls before painting merge into one repaint.
        /// </summary>
        private void Invalidate()
        {
            if (this.windowHandle != IntPtr.Zero)
            {
                ViewportHost.InvalidateRect(this.windowHandle, IntPtr.Zero, false);
            }
        }

        /// <summary>
        /// Public way for callers to request a repaint.
        /// </summary>
        public void Refresh()
        {
            this.Invalidate();
        }

        /// <summary>
        /// Draws one frame. It clears colour and depth (16640) and paints the background. With a
        /// scene uploaded it then draws the opaque and transparent mesh passes, the box, the
        /// measurement, the view cube and the rubber band, and finally swaps buffers. The overlays
        /// switch depth testing off, so they must come after the mesh.
        /// </summary>
        private void Render()
        {
            if (!this.glReady)
            {
                return;
            }
            GlNative.MakeCurrent(this.deviceContext, this.glContext);
            GlNative.Viewport(0, 0, this.viewWidth, this.viewHeight);
            GlNative.ClearColor(0.09f, 0.1f, 0.11f, 1f);
            GlNative.Clear(16640u);
            this.DrawBackground();
            if (this.scene != null && this.meshVao != 0u)
            {
                double[] mvp = this.ViewProjection();
                // Both passes use the same matrix. Pass 1 comes second so its blended output lands
                // on top of the depth already written by pass 0.
                this.DrawMesh(mvp, 0);
                this.DrawMesh(mvp, 1);
                if (this.BoxOn)
                {
                    this.DrawBox(mvp);
                }
                if (this.measureStart.HasValue)
                {
                    this.DrawMeasurement(mvp);
                }
                this.DrawViewCube();
                if (this.rubberBandActive)
                {
                    this.DrawRubberBand();
                }
            }
            GlNative.SwapBuffers(this.deviceContext);
        }

        /// <summary>Passo 0 opachi, 1 trasparenti, 2 identificativi per il picking</summary>
        private void DrawMesh(double[] mvp, int pass)
        {
            // Enables depth testing (2929) with GL_LEQUAL (515). Pass 1 turns on alpha blending
            // (GL_SRC_ALPHA with GL_ONE_MINUS_SRC_ALPHA) and stops depth writes, so what it draws
            // does not hide itself. The other passes write depth with blending off.
            GlNative.Enable(2929u);
            GlNative.DepthFunc(515u);
            if (pass == 1)
            {
                GlNative.Enable(3042u);
                GlNative.BlendFunc(770u, 771u);
                GlNative.DepthMask(false);
            }
            else
            {
                GlNative.Disable(3042u);
                GlNative.DepthMask(true);
            }
            GlNative.UseProgramFn(this.meshProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.Cmu()), 1, false, ViewportHost.ToFloats(mvp));
            GlNative.Uniform3fFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.CmV()), (float)this.eye.X, (float)this.eye.Y, (float)this.eye.Z);
            GlNative.Uniform1iFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.Cmv()), pass);
            GlNative.Uniform1iFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.CmW()), this.BoxOn ? 1 : 0);
            GlNative.Uniform3fFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.Cmw()), this.boxMin[0], this.boxMin[1], this.boxMin[2]);
            GlNative.Uniform3fFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.CmX()), this.boxMax[0], this.boxMax[1], this.boxMax[2]);
            // Two integer uniforms get the values 0 and 1. The state texture is bound to unit 0
            // (33984) and the colour texture to unit 1 (33985).
            GlNative.Uniform1iFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.Cmx()), 0);
            GlNative.Uniform1iFn(GlNative.GetUniformLocationFn(this.meshProgram, global::Resources.Strings.CmY()), 1);
            GlNative.ActiveTextureFn(33985u);
            GlNative.BindTexture(35882u, this.colorTexture);
            GlNative.ActiveTextureFn(33984u);
            GlNative.BindTexture(35882u, this.stateTexture);
            GlNative.BindVertexArrayFn(this.meshVao);
            int count = this.indexCount;
            // While moving on a large scene, only the first TriangleLimit triangles are drawn:
            // 1,500,000 triangles, or 4,500,000 indices. The pick pass always draws everything, so
            // picking stays exact.
            if (this.reducedDetail && pass != 2 && count > TriangleLimit * 3)
            {
                count = TriangleLimit * 3;
            }
            GlNative.DrawElements(4u, count, 5125u, IntPtr.Zero);
            GlNative.BindVertexArrayFn(0u);
            // Leaves depth writes on and blending off for whatever is drawn next.
            GlNative.DepthMask(true);
            GlNative.Disable(3042u);
        }

        /// <summary>
        /// Draws the section box as 12 orange edges plus its 6 face handles as points. Depth
        /// testing is off, so they show through the model.
        /// </summary>
        private void DrawBox(double[] mvp)
        {
            float[] min = this.boxMin;
            float[] max = this.boxMax;
            List<float> lines = new List<float>();
            void AddLine(float x1, float y1, float z1, float x2, float y2, float z2)
            {
                lines.AddRange(new float[] { x1, y1, z1, x2, y2, z2 });
            }
            // Each of the 4 iterations adds one edge along Z, one along X and one along Y. Bits 0
            // and 1 of i choose min or max for the other two coordinates, so 4 × 3 gives all 12
            // edges. Example: for i = 3 the Z edge runs at (maxX, maxY).
            for (int i = 0; i < 4; i++)
            {
                float ex = (i & 1) == 0 ? min[0] : max[0];
                float ey = (i & 2) == 0 ? min[1] : max[1];
                AddLine(ex, ey, min[2], ex, ey, max[2]);
                float fy = (i & 1) == 0 ? min[1] : max[1];
                float fz = (i & 2) == 0 ? min[2] : max[2];
                AddLine(min[0], fy, fz, max[0], fy, fz);
                float gx = (i & 1) == 0 ? min[0] : max[0];
                float gz = (i & 2) == 0 ? min[2] : max[2];
                AddLine(gx, min[1], gz, gx, max[1], gz);
            }
            // Number of edge vertices (24). The handle points follow them in the same buffer, so
            // handle i is vertex edgeVertexCount + i.
            int edgeVertexCount = lines.Count / 3;
            foreach (Vector3D handle in this.BoxHandles())
            {
                lines.AddRange(new float[] { (float)handle.X, (float)handle.Y, (float)handle.Z });
            }
            GlNative.MakeCurrent(this.deviceContext, this.glContext);
            GlNative.Disable(2929u);
            GlNative.UseProgramFn(this.lineProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmu()), 1, false, ViewportHost.ToFloats(mvp));
            GlNative.BindVertexArrayFn(this.dynamicVao);
            GlNative.BindBufferFn(34962u, this.dynamicVbo);
            float[] data = lines.ToArray();
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                GlNative.BufferDataFn(34962u, data.Length * 4, pin.AddrOfPinnedObject(), 35048u);
            }
            finally
            {
                pin.Free();
            }
            int colorLocation = GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy());
            GlNative.Uniform4fFn(colorLocation, 0.95f, 0.55f, 0.1f, 1f);
            GlNative.LineWidth(1.5f);
            GlNative.DrawArrays(1u, 0, edgeVertexCount);
            ViewportHost.PointSize(11f);
            // Handles are drawn one at a time so the hovered or dragged one can be blue.
            for (int i = 0; i < 6; i++)
            {
                if (i == this.hoverHandle || i == this.dragHandle)
                {
                    GlNative.Uniform4fFn(colorLocation, 0.1f, 0.55f, 1f, 1f);
                }
                else
                {
                    GlNative.Uniform4fFn(colorLocation, 0.95f, 0.55f, 0.1f, 1f);
                }
                GlNative.DrawArrays(0u, edgeVertexCount + i, 1);
            }
            GlNative.BindVertexArrayFn(0u);
            GlNative.Enable(2929u);
        }

        /// <summary>
        /// Converts WPF channel values from 0–255 to floats from 0 to 1. Alpha is dropped, and 1 is
        /// used when drawing.
        /// </summary>
        public void SetGradientColors(System.Windows.Media.Color top, System.Windows.Media.Color bottom)
        {
            this.gradientTop = new float[] { top.R / 255f, top.G / 255f, top.B / 255f };
            this.gradientBottom = new float[] { bottom.R / 255f, bottom.G / 255f, bottom.B / 255f };
            this.Invalidate();
        }

        /// <summary>
        /// Covers the viewport with two triangles in NDC, blending from the bottom colour to the
        /// top colour. Depth testing and depth writes are off, so the background never hides the
        /// mesh drawn next.
        /// </summary>
        private void DrawBackground()
        {
            if (this.backgroundProgram == 0u)
            {
                return;
            }
            GlNative.Disable(2929u);
            GlNative.DepthMask(false);
            GlNative.UseProgramFn(this.backgroundProgram);
            GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.backgroundProgram, global::Resources.Strings.CmZ()), this.gradientTop[0], this.gradientTop[1], this.gradientTop[2], 1f);
            GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.backgroundProgram, global::Resources.Strings.Cmz()), this.gradientBottom[0], this.gradientBottom[1], this.gradientBottom[2], 1f);
            // The six vertices form two triangles that cover NDC from -1 to 1, drawn as primitive
            // 4 (triangles).
            this.DrawDynamic(new float[] { -1f, -1f, 0f, 1f, -1f, 0f, 1f, 1f, 0f, -1f, -1f, 0f, 1f, 1f, 0f, -1f, 1f, 0f }, 4u);
            GlNative.DepthMask(true);
            GlNative.Enable(2929u);
        }

        /// <summary>
        /// Uploads the given xyz floats to the shared overlay VBO and draws them with the given
        /// primitive: 0 points, 1 lines, 4 triangles. The vertex count is the array length divided
        /// by 3. The caller must already have set the program and its uniforms.
        /// </summary>
        private void DrawDynamic(float[] vertices, uint primitive)
        {
            GlNative.BindVertexArrayFn(this.dynamicVao);
            GlNative.BindBufferFn(34962u, this.dynamicVbo);
            GCHandle pin = GCHandle.Alloc(vertices, GCHandleType.Pinned);
            try
            {
                GlNative.BufferDataFn(34962u, vertices.Length * 4, pin.AddrOfPinnedObject(), 35048u);
            }
            finally
            {
                pin.Free();
            }
            GlNative.DrawArrays(primitive, 0, vertices.Length / 3);
            GlNative.BindVertexArrayFn(0u);
        }

        /// <summary>
        /// Draws the measurement with depth testing off. With both points it draws the direct
        /// segment, then a thinner path from start to end, then both point markers. With only the
        /// start point it draws just that point.
        /// </summary>
        private void DrawMeasurement(double[] mvp)
        {
            GlNative.Disable(2929u);
            GlNative.UseProgramFn(this.lineProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmu()), 1, false, ViewportHost.ToFloats(mvp));
            int colorLocation = GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy());
            Vector3D start = this.measureStart!.Value;
            float[] points;
            if (this.measureEnd.HasValue)
            {
                Vector3D end = this.measureEnd.Value;
                GlNative.Uniform4fFn(colorLocation, 1f, 0.78f, 0.15f, 1f);
                GlNative.LineWidth(2f);
                this.DrawDynamic(new float[] { (float)start.X, (float)start.Y, (float)start.Z, (float)end.X, (float)end.Y, (float)end.Z }, 1u);
                GlNative.Uniform4fFn(colorLocation, 1f, 0.78f, 0.15f, 0.45f);
                GlNative.LineWidth(1f);
                // The thinner path runs start → (endX, startY, startZ) → (endX, endY, startZ) →
                // end, as three separate line segments along X, Y and Z.
                this.DrawDynamic(new float[] { (float)start.X, (float)start.Y, (float)start.Z, (float)end.X, (float)start.Y, (float)start.Z, (float)end.X, (float)start.Y, (float)start.Z, (float)end.X, (float)end.Y, (float)start.Z, (float)end.X, (float)end.Y, (float)start.Z, (float)end.X, (float)end.Y, (float)end.Z }, 1u);
            }
            GlNative.Uniform4fFn(colorLocation, 1f, 0.78f, 0.15f, 1f);
            ViewportHost.PointSize(9f);
            points = !this.measureEnd.HasValue ? new float[] { (float)start.X, (float)start.Y, (float)start.Z } : new float[] { (float)start.X, (float)start.Y, (float)start.Z, (float)this.measureEnd.Value.X, (float)this.measureEnd.Value.Y, (float)this.measureEnd.Value.Z };
            this.DrawDynamic(points, 0u);
            GlNative.Enable(2929u);
        }

        /// <summary>
        /// A click that hits nothing leaves the measurement unchanged. The first click, or any
        /// click after a completed measurement, starts a new one; the next click completes it and
        /// reports the lengths.
        /// </summary>
        private void PickMeasurePoint(int x, int y)
        {
            Vector3D point;
            bool hit;
            int item = this.Pick(x, y, out point, out hit);
            if (!hit)
            {
                return;
            }
            // Snapping moves the point to a nearby vertex of the picked item, so measurements land
            // on corners.
            point = this.SnapToVertex(item, point, x, y);
            if (!this.measureStart.HasValue || this.measureEnd.HasValue)
            {
                this.measureStart = point;
                this.measureEnd = null;
                this.MeasureTextReported?.Invoke(Lang.T(global::Resources.Strings.CNA(), global::Resources.Strings.CNa()));
            }
            else
            {
                this.measureEnd = point;
                Vector3D delta = this.measureEnd.Value - this.measureStart.Value;
                // Reports the total length and the absolute X, Y and Z differences, each formatted
                // by ProjUnits.Len. Example: start (0,0,0) and end (3,4,0) give a length of 5 and
                // differences of 3, 4 and 0.
                this.MeasureTextReported?.Invoke(Lang.T(global::Resources.Strings.CNB(), global::Resources.Strings.CNb()) + ProjUnits.Len(delta.Len, true) + global::Resources.Strings.CNC() + ProjUnits.Len(Math.Abs(delta.X), true) + global::Resources.Strings.CNc() + ProjUnits.Len(Math.Abs(delta.Y), true) + global::Resources.Strings.CND() + ProjUnits.Len(Math.Abs(delta.Z), true));
            }
            this.Invalidate();
        }

        /// <summary>Aggancia al vertice dell'elemento più vicino sullo schermo, entro 12 pixel</summary>
        private Vector3D SnapToVertex(int item, Vector3D point, int x, int y)
        {
            // No snapping happens without a picked item or without group offsets.
            if (item < 0 || this.scene?.GroupOffsets == null)
            {
                return point;
            }
            double[] mvp = this.ViewProjection();
            // 144 is 12 pixels squared. Only a vertex projecting within 12 pixels of the cursor
            // can replace the picked point; otherwise the point is returned unchanged.
            double best = 144d;
            Vector3D result = point;
            int first = this.scene.GroupOffsets[item];
            int count = this.scene.GroupCounts[item];
            // GroupOffsets and GroupCounts count triangles, so the loop walks three index entries
            // per triangle. Example: first 10 with count 2 visits index entries 30 to 35.
            for (long i = first * 3L; i < ((long)first + count) * 3L; i++)
            {
                // Each index selects a 20-byte vertex whose first 12 bytes are its three position
                // floats.
                long offset = this.scene.Triangles[i] * 20L;
                Vector3D vertex = new Vector3D(this.scene.Vertices.ReadSingle(offset), this.scene.Vertices.ReadSingle(offset + 4L), this.scene.Vertices.ReadSingle(offset + 8L));
                double screenX, screenY;
                if (this.Project(mvp, vertex, out screenX, out screenY))
                {
                    double distance = (screenX - x) * (screenX - x) + (screenY - y) * (screenY - y);
                    if (distance < best)
                    {
                        best = distance;
                        result = vertex;
                    }
                }
            }
            return result;
        }

        public void ClearMeasurement()
        {
            this.measureStart = this.measureEnd = null;
            this.Invalidate();
        }

        /// <summary>
        /// A mode switch cancels the measurement, the rubber band and any held walk keys. Entering
        /// End puts target on the current view ray at its previous depth (at least 1), because Look
        /// keeps target on that ray.
        /// </summary>
        public void SetMode(LinkKind newMode)
        {
            if (this.Mode == newMode)
            {
                return;
            }
            this.Mode = newMode;
            this.measureStart = this.measureEnd = null;
            this.rubberBandActive = false;
            this.pressedKeys.Clear();
            if (newMode == LinkKind.End && this.scene != null)
            {
                this.target = this.eye + this.Fwd * Math.Max(1d, Vector3D.Dot(this.target - this.eye, this.Fwd));
            }
            this.ModeChanged?.Invoke();
            this.Invalidate();
        }

        /// <summary>
        /// First-person look: turns the view around the eye at 0.004 rad per pixel and puts target
        /// on the new view ray at the old distance. Pitch is clamped to ±1.5 rad, so the view never
        /// points straight up or down, where Right would be undefined.
        /// </summary>
        private void Look(int dx, int dy)
        {
            double distance = Math.Max(1d, (this.target - this.eye).Len);
            this.yaw -= dx * 0.004;
            this.pitch = Math.Max(-1.5, Math.Min(1.5, this.pitch - dy * 0.004));
            this.target = this.eye + this.Fwd * distance;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
        }

        /// <summary>
        /// One walk step, called on timer 2 every 15 ms while walk keys are held. Eye and target
        /// move together by the sum of the key directions, normalised so diagonal moves are not
        /// faster.
        /// </summary>
        private void WalkTick()
        {
            DateTime now = DateTime.Now;
            double elapsed = Math.Min(0.1, (now - this.lastWalkTick).TotalSeconds);
            this.lastWalkTick = now;
            if (this.pressedKeys.Count == 0 || this.scene == null)
            {
                ViewportHost.KillTimer(this.windowHandle, (nint)2);
                return;
            }
            double size = new Vector3D(this.scene.MaxX - this.scene.MinX, this.scene.MaxY - this.scene.MinY, this.scene.MaxZ - this.scene.MinZ).Len;
            // Speed in model units per second is the larger of 5 and the model diagonal divided by
            // 40. It is tripled while Shift is down (virtual key 16 with its high bit set).
            // Example: a 400-unit diagonal gives 10 units/s, so a 15 ms tick moves 0.15 units.
            double speed = Math.Max(5d, size / 40d) * ((ViewportHost.GetKeyState(16) & 32768) != 0 ? 3 : 1) * elapsed;
            // Forward ignores pitch, so walking stays horizontal. W or Up moves forward, S or Down
            // back, D or Right right, A or Left left. E moves straight up along Z and Q straight
            // down.
            Vector3D forward = new Vector3D(Math.Cos(this.yaw), Math.Sin(this.yaw), 0d);
            Vector3D right = this.Right;
            Vector3D up = new Vector3D(0d, 0d, 1d);
            Vector3D move = new Vector3D(0d, 0d, 0d);
            if (this.pressedKeys.Contains(87) || this.pressedKeys.Contains(38))
            {
                move += forward;
            }
            if (this.pressedKeys.Contains(83) || this.pressedKeys.Contains(40))
            {
                move -= forward;
            }
            if (this.pressedKeys.Contains(68) || this.pressedKeys.Contains(39))
            {
                move += right;
            }
            if (this.pressedKeys.Contains(65) || this.pressedKeys.Contains(37))
            {
                move -= right;
            }
            if (this.pressedKeys.Contains(69))
            {
                move += up;
            }
            if (this.pressedKeys.Contains(81))
            {
                move -= up;
            }
            // Opposite keys cancel out. For example, W and S together give a zero vector and no
            // move.
            if (move.Len < 1e-09)
            {
                return;
            }
            Vector3D step = move.Normalized() * speed;
            this.eye += step;
            this.target += step;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
        }

        /// <summary>W A S D Q E e frecce</summary>
        private static bool IsWalkKey(int key)
        {
            return key == 87 || key == 65 || key == 83 || key == 68 || key == 81 || key == 69 || key >= 37 && key <= 40;
        }

        /// <summary>
        /// Packs the camera into CameraState. Left, Right and Top hold eye X, Y and Z; Bottom holds
        /// yaw and Near pitch; Far, Scale and Offset hold target X, Y and Z. IsDirty holds the box
        /// flag, and Position and Direction receive the box min and max. RestoreCamera reads back
        /// the same mapping.
        /// </summary>
        public CameraState SaveCamera()
        {
            CameraState state = new CameraState();
            state.Left = this.eye.X;
            state.Right = this.eye.Y;
            state.Top = this.eye.Z;
            state.Bottom = this.yaw;
            state.Near = this.pitch;
            state.Far = this.target.X;
            state.Scale = this.target.Y;
            state.Offset = this.target.Z;
            state.IsDirty = this.BoxOn;
            Array.Copy(this.boxMin, state.Position, 3);
            Array.Copy(this.boxMax, state.Direction, 3);
            return state;
        }

        /// <summary>
        /// A null state is ignored. Box bounds are restored only when the saved box was on;
        /// otherwise the current bounds stay. Clearing fitOnResize stops a pending resize from
        /// overwriting the restored camera.
        /// </summary>
        public void RestoreCamera(CameraState state)
        {
            if (state == null)
            {
                return;
            }
            this.eye = new Vector3D(state.Left, state.Right, state.Top);
            this.yaw = state.Bottom;
            this.pitch = state.Near;
            this.target = new Vector3D(state.Far, state.Scale, state.Offset);
            this.BoxOn = state.IsDirty;
            if (state.IsDirty)
            {
                Array.Copy(state.Position, this.boxMin, 3);
                Array.Copy(state.Direction, this.boxMax, 3);
            }
            this.fitOnResize = false;
            this.Invalidate();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Sets or clears the hidden bit for each index; every index must be a valid item index.
        /// The selection is left alone, so hidden items can stay selected.
        /// </summary>
        public void SetItemsHidden(IEnumerable<int> items, bool hidden)
        {
            foreach (int index in items)
            {
                // & -2 clears only the lowest bit and keeps the selected bit.
                this.itemState[index] = hidden ? (byte)(this.itemState[index] | 1) : (byte)(this.itemState[index] & -2);
            }
            this.UploadItemState();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Reads the hidden bit; the index must be in range.
        /// </summary>
        public bool IsHidden(int index)
        {
            return (this.itemState[index] & 1) != 0;
        }

        /// <summary>
        /// Replaces the selection, then unhides the selected items and boxes and frames them
        /// through ToggleBox. With an empty result only the old selection is cleared.
        /// </summary>
        public void SelectItems(IEnumerable<int> items)
        {
            this.SetSelection(items, false);
            if (this.selection.Count == 0)
            {
                return;
            }
            foreach (int index in this.selection)
            {
                // & -2 | 2 clears the hidden bit and sets the selected bit, so state 1 becomes 2.
                this.itemState[index] = (byte)(this.itemState[index] & -2 | 2);
            }
            this.UploadItemState();
            this.ToggleBox();
        }

        /// <summary>
        /// Draws the drag rectangle directly in NDC with an identity matrix. A drag to the left of
        /// the press point draws green dashed lines; a drag to the right draws solid blue ones.
        /// </summary>
        private void DrawRubberBand()
        {
            // A leftward drag is also what makes SelectInRectangle use crossing selection.
            bool mirrored = this.lastMouseX < this.downX;
            List<float> vertices = new List<float>();
            double ToNdcX(int x)
            {
                // Uses pixel centres: pixel 0 of an 800-wide view maps to -0.99875.
                return 2d * (x + 0.5) / this.viewWidth - 1d;
            }
            double ToNdcY(int y)
            {
                return 1d - 2d * (y + 0.5) / this.viewHeight;
            }
            void AddLine(int x1, int y1, int x2, int y2)
            {
                if (!mirrored)
                {
                    vertices.AddRange(new float[] { (float)ToNdcX(x1), (float)ToNdcY(y1), 0f, (float)ToNdcX(x2), (float)ToNdcY(y2), 0f });
                    return;
                }
                // Dashes are 5 pixels long and start every 10 pixels. A zero-length edge adds
                // nothing, which is why an empty vertex list is checked below.
                double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                for (double along = 0d; along < length; along += 10d)
                {
                    double stop = Math.Min(length, along + 5d);
                    double ax = x1 + (x2 - x1) * along / length;
                    double ay = y1 + (y2 - y1) * along / length;
                    double bx = x1 + (x2 - x1) * stop / length;
                    double by = y1 + (y2 - y1) * stop / length;
                    vertices.AddRange(new float[] { (float)(2d * (ax + 0.5) / this.viewWidth - 1d), (float)(1d - 2d * (ay + 0.5) / this.viewHeight), 0f, (float)(2d * (bx + 0.5) / this.viewWidth - 1d), (float)(1d - 2d * (by + 0.5) / this.viewHeight), 0f });
                }
            }
            AddLine(this.downX, this.downY, this.lastMouseX, this.downY);
            AddLine(this.lastMouseX, this.downY, this.lastMouseX, this.lastMouseY);
            AddLine(this.lastMouseX, this.lastMouseY, this.downX, this.lastMouseY);
            AddLine(this.downX, this.lastMouseY, this.downX, this.downY);
            if (vertices.Count == 0)
            {
                return;
            }
            double[] identity = { 1d, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d, 0d, 0d, 0d, 0d, 1d };
            GlNative.Disable(2929u);
            GlNative.UseProgramFn(this.lineProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmu()), 1, false, ViewportHost.ToFloats(identity));
            GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy()), mirrored ? 0.15f : 0.12f, mirrored ? 0.7f : 0.5f, mirrored ? 0.35f : 1f, 1f);
            GlNative.BindVertexArrayFn(this.dynamicVao);
            GlNative.BindBufferFn(34962u, this.dynamicVbo);
            float[] data = vertices.ToArray();
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                GlNative.BufferDataFn(34962u, data.Length * 4, pin.AddrOfPinnedObject(), 35048u);
            }
            finally
            {
                pin.Free();
            }
            GlNative.LineWidth(1.2f);
            GlNative.DrawArrays(1u, 0, data.Length / 3);
            GlNative.BindVertexArrayFn(0u);
            GlNative.Enable(2929u);
        }

        /// <summary>
        /// Returns false without a scene or for a hidden item, and true for any visible item while
        /// the box is off. Otherwise it returns true when the item's bounds overlap the section box
        /// at all, touching included.
        /// </summary>
        public bool IsItemInBox(int index)
        {
            if (this.scene == null || (this.itemState[index] & 1) != 0)
            {
                return false;
            }
            if (!this.BoxOn)
            {
                return true;
            }
            PartBounds part = this.scene.Bounds[index];
            // Example: with a box from 0 to 10 in X, an item from 9 to 12 overlaps in X, because
            // neither 12 < 0 nor 9 > 10 holds.
            return !(part.MaxX < this.boxMin[0]) && !(part.MinX > this.boxMax[0]) && !(part.MaxY < this.boxMin[1]) && !(part.MinY > this.boxMax[1]) && !(part.MaxZ < this.boxMin[2]) && !(part.MinZ > this.boxMax[2]);
        }

        /// <summary>
        /// Window selection, plus crossing selection when asked for. An item counts when it passes
        /// IsItemInBox and all 8 corners of its bounds project inside the rectangle. In crossing
        /// mode, any item whose id appears in the pick image of the rectangle is added too. With
        /// add false the old selection is cleared first.
        /// </summary>
        private void SelectInRectangle(int x1, int y1, int x2, int y2, bool crossing, bool add)
        {
            if (this.scene == null)
            {
                return;
            }
            // The rectangle is normalised and clipped to the client area. Example: a drag from
            // (500, 300) to (-20, 100) in an 800×600 view becomes x 0..500 and y 100..300.
            int left = Math.Max(0, Math.Min(x1, x2));
            int right = Math.Min(this.viewWidth - 1, Math.Max(x1, x2));
            int top = Math.Max(0, Math.Min(y1, y2));
            int bottom = Math.Min(this.viewHeight - 1, Math.Max(y1, y2));
            HashSet<int> found = new HashSet<int>();
            double[] mvp = this.ViewProjection();
            for (int i = 0; i < this.scene.Bounds.Count; i++)
            {
                if (this.IsItemInBox(i))
                {
                    PartBounds part = this.scene.Bounds[i];
                    // Items whose MaxX is below their MinX count as having no geometry and are
                    // skipped.
                    if (!(part.MaxX < part.MinX))
                    {
                        bool inside = true;
                        for (int corner = 0; corner < 8 && inside; corner++)
                        {
                            Vector3D point = new Vector3D((corner & 1) == 0 ? part.MinX : part.MaxX, (corner & 2) == 0 ? part.MinY : part.MaxY, (corner & 4) == 0 ? part.MinZ : part.MaxZ);
                            double screenX, screenY;
                            // A corner that is behind the camera fails Project and excludes the
                            // item.
                            if (!this.Project(mvp, point, out screenX, out screenY) || screenX < left || screenX > right || screenY < top || screenY > bottom)
                            {
                                inside = false;
                            }
                        }
                        if (inside)
                        {
                            found.Add(i);
                        }
                    }
                }
            }
            // Needs a rectangle wider and taller than one pixel and uploaded geometry. The id pass
            // draws into the offscreen framebuffer, not the visible one.
            if (crossing && right > left && bottom > top && this.glReady && this.meshVao != 0u)
            {
                GlNative.MakeCurrent(this.deviceContext, this.glContext);
                this.EnsurePickFramebuffer();
                GlNative.BindFramebufferFn(36160u, this.pickFramebuffer);
                GlNative.Viewport(0, 0, this.viewWidth, this.viewHeight);
                GlNative.ClearColor(0f, 0f, 0f, 0f);
                GlNative.Clear(16640u);
                this.DrawMesh(mvp, 2);
                int width = right - left + 1;
                int height = bottom - top + 1;
                byte[] pixels = new byte[width * height * 4];
                // Rows are flipped because GL reads from the bottom up. 6408 (GL_RGBA) with 5121
                // (unsigned byte) gives four bytes per pixel.
                GlNative.ReadPixels(left, this.viewHeight - 1 - bottom, width, height, 6408u, 5121u, pixels);
                GlNative.BindFramebufferFn(36160u, 0u);
                for (int p = 0; p < pixels.Length; p += 4)
                {
                    // Ids are packed low byte first in red, green and blue, and 0 is the cleared
                    // background, so the item index is id - 1. Example: bytes (4, 1, 0) give id
                    // 260, which is item 259.
                    int id = pixels[p] | pixels[p + 1] << 8 | pixels[p + 2] << 16;
                    if (id > 0 && id - 1 < this.scene.Bounds.Count)
                    {
                        found.Add(id - 1);
                    }
                }
            }
            // Replacing the selection first clears bit 2 (& -3) on every old selected item.
            if (!add)
            {
                foreach (int index in this.selection)
                {
                    this.itemState[index] = (byte)(this.itemState[index] & -3);
                }
                this.selection.Clear();
            }
            foreach (int index in found)
            {
                this.selection.Add(index);
                this.itemState[index] |= 2;
            }
            this.UploadItemState();
            this.ViewChanged?.Invoke();
        }

        /// <summary>Sulle scene grandi limita i triangoli finché la vista si muove</summary>
        private void ReduceDetailWhileMoving()
        {
            // Scenes within the triangle limit are never reduced.
            if (this.scene == null || this.indexCount <= TriangleLimit * 3)
            {
                return;
            }
            this.reducedDetail = true;
            // Timer 1 fires 200 ms after the last movement, because SetTimer with the same id
            // restarts it. Its WM_TIMER clears reducedDetail and repaints at full detail.
            ViewportHost.SetTimer(this.windowHandle, (nint)1, 200u, IntPtr.Zero);
        }

        /// <summary>
        /// Renders the pick pass offscreen and reads the id and depth at one pixel, returning the
        /// item index or -1. When an id was hit and the matrix could be inverted, point holds the
        /// model-space position under the cursor, unprojected from depth, and hit is true. This
        /// holds even when the id is past the item count and -1 is returned.
        /// </summary>
        private int Pick(int x, int y, out Vector3D point, out bool hit)
        {
            point = default(Vector3D);
            hit = false;
            // Coordinates outside the view, which mouse capture can deliver, return -1 without
            // rendering.
            if (!this.glReady || this.scene == null || this.meshVao == 0u || x < 0 || y < 0 || x >= this.viewWidth || y >= this.viewHeight)
            {
                return -1;
            }
            GlNative.MakeCurrent(this.deviceContext, this.glContext);
            this.EnsurePickFramebuffer();
            GlNative.BindFramebufferFn(36160u, this.pickFramebuffer);
            GlNative.Viewport(0, 0, this.viewWidth, this.viewHeight);
            GlNative.ClearColor(0f, 0f, 0f, 0f);
            GlNative.Clear(16640u);
            double[] mvp = this.ViewProjection();
            this.DrawMesh(mvp, 2);
            byte[] pixel = new byte[4];
            float[] depth = new float[1];
            // The colour read gives the id. The read with 6402 (GL_DEPTH_COMPONENT) as float gives
            // depth in the range 0 to 1.
            GlNative.ReadPixels(x, this.viewHeight - 1 - y, 1, 1, 6408u, 5121u, pixel);
            GlNative.ReadPixels(x, this.viewHeight - 1 - y, 1, 1, 6402u, 5126u, depth);
            GlNative.BindFramebufferFn(36160u, 0u);
            int id = pixel[0] | pixel[1] << 8 | pixel[2] << 16;
            if (id == 0)
            {
                return -1;
            }
            // Without an inverse, hit stays false even though an item id was found.
            double[]? inverse = Matrix4Utils.Invert(mvp);
            if (inverse != null)
            {
                double ndcX = 2d * (x + 0.5) / this.viewWidth - 1d;
                double ndcY = 1d - 2d * (y + 0.5) / this.viewHeight;
                // Depth from 0 to 1 maps to NDC z from -1 to 1; for example, 0.5 becomes 0.
                double ndcZ = 2d * depth[0] - 1d;
                point = Matrix4Utils.TransformPoint(inverse, ndcX, ndcY, ndcZ);
                hit = true;
            }
            if (id - 1 >= this.scene.Bounds.Count)
            {
                return -1;
            }
            return id - 1;
        }

        /// <summary>
        /// Rebuilds the pick framebuffer only when it is missing or the view size has changed.
        /// Leaves the default framebuffer bound.
        /// </summary>
        private void EnsurePickFramebuffer()
        {
            if (this.pickFramebuffer != 0u && this.pickWidth == this.viewWidth && this.pickHeight == this.viewHeight)
            {
                return;
            }
            if (this.pickFramebuffer != 0u)
            {
                GlNative.DeleteFramebuffersFn(1, new uint[] { this.pickFramebuffer });
                GlNative.DeleteRenderbuffersFn(2, new uint[] { this.pickColorBuffer, this.pickDepthBuffer });
            }
            this.pickFramebuffer = GlNative.GenerateName(GlNative.GenFramebuffersFn);
            uint[] names = new uint[2];
            GlNative.GenRenderbuffersFn(2, names);
            this.pickColorBuffer = names[0];
            this.pickDepthBuffer = names[1];
            GlNative.BindFramebufferFn(36160u, this.pickFramebuffer);
            GlNative.BindRenderbufferFn(36161u, this.pickColorBuffer);
            // Creates an RGBA8 colour renderbuffer (32856) and a 24-bit depth renderbuffer (33190)
            // at view size, attached as colour attachment 0 and as the depth attachment.
            GlNative.RenderbufferStorageFn(36161u, 32856u, this.viewWidth, this.viewHeight);
            GlNative.FramebufferRenderbufferFn(36160u, 36064u, 36161u, this.pickColorBuffer);
            GlNative.BindRenderbufferFn(36161u, this.pickDepthBuffer);
            GlNative.RenderbufferStorageFn(36161u, 33190u, this.viewWidth, this.viewHeight);
            GlNative.FramebufferRenderbufferFn(36160u, 36096u, 36161u, this.pickDepthBuffer);
            GlNative.BindFramebufferFn(36160u, 0u);
            this.pickWidth = this.viewWidth;
            this.pickHeight = this.viewHeight;
        }

        /// <summary>
        /// Unit view direction from yaw and pitch, with Z up. Yaw 0 at pitch 0 looks along +X, yaw
        /// π/2 looks along +Y, and positive pitch tilts the view up.
        /// </summary>
        private Vector3D Fwd
        {
            get
            {
                return new Vector3D(Math.Cos(this.pitch) * Math.Cos(this.yaw), Math.Cos(this.pitch) * Math.Sin(this.yaw), Math.Sin(this.pitch));
            }
        }

        /// <summary>
        /// Horizontal unit vector to the right of Fwd. It becomes undefined at pitch ±π/2, which is
        /// why Look, Orbit and OrbitToDirection clamp pitch below that.
        /// </summary>
        private Vector3D Right
        {
            get
            {
                return Vector3D.Cross(this.Fwd, new Vector3D(0d, 0d, 1d)).Normalized();
            }
        }

        /// <summary>
        /// Camera up, perpendicular to Fwd and Right, and of unit length because both of those are
        /// unit vectors and perpendicular.
        /// </summary>
        private Vector3D Up
        {
            get
            {
                return Vector3D.Cross(this.Right, this.Fwd);
            }
        }

        /// <summary>
        /// Returns projection times view. The near and far planes adapt to the scene: each of the
        /// model's 8 bounding corners is measured along the view direction from the eye. Far is 5%
        /// beyond the farthest corner (at least 1). Near is 90% of the nearest, but never below
        /// far/20000 or 0.02, which limits the depth range for precision.
        /// </summary>
        private double[] ViewProjection()
        {
            MeshModel? model = this.scene;
            Vector3D forward = this.Fwd;
            double nearest = double.MaxValue;
            double farthest = 0d;
            if (model != null)
            {
                for (int corner = 0; corner < 8; corner++)
                {
                    double depth = Vector3D.Dot(new Vector3D((corner & 1) == 0 ? model.MinX : model.MaxX, (corner & 2) == 0 ? model.MinY : model.MaxY, (corner & 4) == 0 ? model.MinZ : model.MaxZ) - this.eye, forward);
                    nearest = Math.Min(nearest, depth);
                    farthest = Math.Max(farthest, depth);
                }
            }
            // Example: corner depths from 50 to 150 give far 157.5 and near 45. With the eye
            // inside the model (depths -10 to 100), far is 105 and near drops to 0.02.
            double farPlane = Math.Max(farthest, 1d) * 1.05;
            double nearPlane = Math.Max(Math.Max(nearest * 0.9, farPlane / 20000d), 0.02);
            double[] view = Matrix4Utils.LookAt(this.eye, this.eye + forward, this.Up);
            // The aspect ratio comes from the current client size, so projection and picking
            // follow resizes.
            return Matrix4Utils.Multiply(Matrix4Utils.Perspective(FieldOfView, (double)this.viewWidth / Math.Max(1, this.viewHeight), nearPlane, farPlane), view);
        }

        /// <summary>
        /// Sets yaw 3π/4 (135°) and pitch -π/6 (-30°), looking down at the model, and frames the
        /// whole scene without animation.
        /// </summary>
        private void ResetView()
        {
            this.yaw = 2.356194490192345;
            this.pitch = -0.5235987755982988;
            if (this.scene != null)
            {
                this.FrameBounds(this.scene.MinX, this.scene.MinY, this.scene.MinZ, this.scene.MaxX, this.scene.MaxY, this.scene.MaxZ, false);
            }
        }

        /// <summary>
        /// Places the camera back along the current view direction so the bounding sphere of the
        /// given box fits the view. It uses the smaller of the vertical and horizontal half-angles
        /// and adds a 5% margin. It animates through AnimateTo when the window and GL exist, and
        /// jumps otherwise.
        /// </summary>
        private void FrameBounds(double minX, double minY, double minZ, double maxX, double maxY, double maxZ, bool animate = true)
        {
            Vector3D center = new Vector3D((minX + maxX) / 2d, (minY + maxY) / 2d, (minZ + maxZ) / 2d);
            // A minimum radius of 0.5 stops a point-sized box from putting the eye on the centre.
            double radius = Math.Max(0.5, new Vector3D(maxX - minX, maxY - minY, maxZ - minZ).Len / 2d);
            double aspect = (double)this.viewWidth / Math.Max(1, this.viewHeight);
            double halfAngle = Math.Min(FieldOfView / 2d, Math.Atan(Math.Tan(FieldOfView / 2d) * aspect));
            // Example: a 10×10×10 box has radius ≈ 8.66. In a view with aspect 1.5 the half-angle
            // is π/8 (sin ≈ 0.383), giving distance ≈ 23.8. At aspect 0.5 the horizontal
            // half-angle (≈ 0.204 rad) is the smaller one and the distance is ≈ 44.8.
            double distance = radius / Math.Sin(halfAngle) * 1.05;
            if (animate && this.glReady && this.windowHandle != IntPtr.Zero)
            {
                this.AnimateTo(center - this.Fwd * distance, center);
                return;
            }
            this.eye = center - this.Fwd * distance;
            this.target = center;
            this.Invalidate();
        }

        /// <summary>
        /// Starts a 0.35 s flight from the current eye and target; timer 4 calls AnimateTick every
        /// 15 ms. A new call restarts the flight from wherever the camera is.
        /// </summary>
        private void AnimateTo(Vector3D newEye, Vector3D newTarget)
        {
            this.flyEyeFrom = this.eye;
            this.flyEyeTo = newEye;
            this.flyTargetFrom = this.target;
            this.flyTargetTo = newTarget;
            this.flyStart = DateTime.Now;
            ViewportHost.SetTimer(this.windowHandle, (nint)4, 15u, IntPtr.Zero);
        }

        private void AnimateTick()
        {
            double progress = Math.Min(1d, (DateTime.Now - this.flyStart).TotalSeconds / 0.35);
            // Smoothstep easing: progress 0.25 gives 0.156, 0.5 gives 0.5 and 0.75 gives 0.844.
            double eased = progress * progress * (3d - 2d * progress);
            this.eye = this.flyEyeFrom + (this.flyEyeTo - this.flyEyeFrom) * eased;
            this.target = this.flyTargetFrom + (this.flyTargetTo - this.flyTargetFrom) * eased;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
            if (progress >= 1d)
            {
                ViewportHost.KillTimer(this.windowHandle, (nint)4);
            }
        }

        /// <summary>
        /// Frames the selection, or every visible item when nothing is selected, with animation.
        /// With the box on, the frame is clipped to the box, and if the two do not overlap the box
        /// itself is framed. An empty set resets the view.
        /// </summary>
        public void FitToSelection()
        {
            if (this.scene == null)
            {
                return;
            }
            IEnumerable<int> items;
            if (this.selection.Count <= 0)
            {
                items = Enumerable.Range(0, this.scene.Bounds.Count).Where(i => (this.itemState[i] & 1) == 0);
            }
            else
            {
                items = this.selection;
            }
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            foreach (int index in items)
            {
                PartBounds part = this.scene.Bounds[index];
                minX = Math.Min(minX, part.MinX);
                minY = Math.Min(minY, part.MinY);
                minZ = Math.Min(minZ, part.MinZ);
                maxX = Math.Max(maxX, part.MaxX);
                maxY = Math.Max(maxY, part.MaxY);
                maxZ = Math.Max(maxZ, part.MaxZ);
            }
            // True only when no item was visited, since the minima and maxima start at opposite
            // extremes.
            if (minX > maxX)
            {
                this.ResetView();
                return;
            }
            if (this.BoxOn)
            {
                minX = Math.Max(minX, this.boxMin[0]);
                minY = Math.Max(minY, this.boxMin[1]);
                minZ = Math.Max(minZ, this.boxMin[2]);
                maxX = Math.Min(maxX, this.boxMax[0]);
                maxY = Math.Min(maxY, this.boxMax[1]);
                maxZ = Math.Min(maxZ, this.boxMax[2]);
                if (minX > maxX || minY > maxY || minZ > maxZ)
                {
                    minX = this.boxMin[0];
                    minY = this.boxMin[1];
                    minZ = this.boxMin[2];
                    maxX = this.boxMax[0];
                    maxY = this.boxMax[1];
                    maxZ = this.boxMax[2];
                }
            }
            this.FrameBounds(minX, minY, minZ, maxX, maxY, maxZ, true);
        }

        /// <summary>
        /// Orbits the eye around target at 0.006 rad per pixel. The eye offset is written in the
        /// old camera axes and rebuilt in the new ones, so the distance and the target's place on
        /// screen stay the same. Pitch is clamped to ±1.55.
        /// </summary>
        private void Orbit(double dx, double dy)
        {
            Vector3D right = this.Right;
            Vector3D up = this.Up;
            Vector3D forward = this.Fwd;
            Vector3D offset = this.eye - this.target;
            double alongRight = Vector3D.Dot(offset, right);
            double alongUp = Vector3D.Dot(offset, up);
            double alongForward = Vector3D.Dot(offset, forward);
            this.yaw -= dx * 0.006;
            this.pitch = Math.Max(-1.55, Math.Min(1.55, this.pitch - dy * 0.006));
            Vector3D newRight = this.Right;
            Vector3D newUp = this.Up;
            Vector3D newForward = this.Fwd;
            this.eye = this.target + newRight * alongRight + newUp * alongUp + newForward * alongForward;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
        }

        /// <summary>
        /// Moves eye and target together so that a point at target depth follows the cursor. World
        /// units per pixel equal the view height at that depth divided by the height in pixels.
        /// Example: depth 100 in an 800-pixel-high view gives about 0.104 units per pixel.
        /// </summary>
        private void Pan(double dx, double dy)
        {
            double depth = Math.Max(0.1, Vector3D.Dot(this.target - this.eye, this.Fwd));
            double unitsPerPixel = 2d * depth * Math.Tan(FieldOfView / 2d) / Math.Max(1, this.viewHeight);
            Vector3D move = this.Right * (-dx * unitsPerPixel) + this.Up * (dy * unitsPerPixel);
            this.eye += move;
            this.target += move;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
        }

        /// <summary>Zoom verso il punto sotto il cursore</summary>
        private void Zoom(int x, int y, int steps)
        {
            Vector3D anchor;
            bool hit;
            // Zooms toward the surface point under the cursor. On a miss, the anchor is the point
            // on the cursor's ray at target depth (at least 1).
            this.Pick(x, y, out anchor, out hit);
            double factor;
            if (!hit)
            {
                double depth = Math.Max(1d, Vector3D.Dot(this.target - this.eye, this.Fwd));
                double tangent = Math.Tan(FieldOfView / 2d);
                // Cursor offset in view space at unit depth: the NDC value scaled by the tangent
                // of half the field of view, and for X also by the aspect ratio.
                double offsetX = (2d * (x + 0.5) / this.viewWidth - 1d) * tangent * this.viewWidth / Math.Max(1, this.viewHeight);
                double offsetY = (1d - 2d * (y + 0.5) / this.viewHeight) * tangent;
                anchor = this.eye + (this.Fwd + this.Right * offsetX + this.Up * offsetY) * depth;
            }
            // Each step moves the eye 20% of the way to the anchor: steps 1 multiplies the
            // distance by 0.8 and steps -1 by 1.25. Target does not move, so later orbits keep
            // their centre.
            factor = Math.Pow(0.8, steps);
            this.eye = anchor + (this.eye - anchor) * factor;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
        }

        /// <summary>
        /// Runs a visibility or view command. Alpha hides the selection and clears it; AlphaLower
        /// hides everything else. Beta hides every item that shares a name with a selected item;
        /// BetaLower hides those that do not. Gamma unhides all, GammaLower toggles the box, and
        /// Delta frames the selection. The hide commands need a selection and show a status message
        /// otherwise.
        /// </summary>
        public void ExecuteSelectionCommand(LetterGroup command)
        {
            if (this.scene == null)
            {
                return;
            }
            int count = this.scene.Bounds.Count;
            switch (command)
            {
                case LetterGroup.Alpha:
                    if (this.selection.Count == 0)
                    {
                        this.ShowStatus(Lang.T(global::Resources.Strings.CNd(), global::Resources.Strings.CNE()));
                        return;
                    }
                    foreach (int index in this.selection)
                    {
                        // Writing 1 sets the hidden bit and clears the selected bit in one step.
                        this.itemState[index] = 1;
                    }
                    this.selection.Clear();
                    break;
                case LetterGroup.AlphaLower:
                    if (this.selection.Count == 0)
                    {
                        this.ShowStatus(Lang.T(global::Resources.Strings.CNe(), global::Resources.Strings.CNF()));
                        return;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        if (!this.selection.Contains(i))
                        {
                            this.itemState[i] = 1;
                        }
                    }
                    break;
                case LetterGroup.Beta:
                case LetterGroup.BetaLower:
                    {
                        if (this.selection.Count == 0)
                        {
                            this.ShowStatus(Lang.T(global::Resources.Strings.CNf(), global::Resources.Strings.CNG()));
                            return;
                        }
                        // Names are compared as exact strings. A selected item always matches its
                        // own name, so BetaLower leaves it visible.
                        HashSet<string> names = new HashSet<string>(this.selection.Select(i => this.scene.Bounds[i].Name));
                        bool hideMatching = command == LetterGroup.Beta;
                        for (int i = 0; i < count; i++)
                        {
                            bool matches = names.Contains(this.scene.Bounds[i].Name);
                            if (hideMatching ? matches : !matches)
                            {
                                this.itemState[i] = 1;
                            }
                        }
                        if (hideMatching)
                        {
                            this.selection.Clear();
                        }
                        break;
                    }
                case LetterGroup.Gamma:
                    for (int i = 0; i < count; i++)
                    {
                        this.itemState[i] = (byte)(this.itemState[i] & -2);
                    }
                    break;
                case LetterGroup.GammaLower:
                    this.ToggleBox();
                    return;
                case LetterGroup.Delta:
                    this.FitToSelection();
                    return;
            }
            // Selected items get bit 2 back before the upload. Under AlphaLower and BetaLower they
            // were never hidden.
            foreach (int index in this.selection)
            {
                this.itemState[index] |= 2;
            }
            this.UploadItemState();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Replaces the selection with the given indices, skipping any out of range, and frames it
        /// when fit is true and something was selected.
        /// </summary>
        public void SetSelection(IEnumerable<int> items, bool fit)
        {
            foreach (int index in this.selection)
            {
                this.itemState[index] = (byte)(this.itemState[index] & -3);
            }
            this.selection.Clear();
            foreach (int index in items)
            {
                if (index >= 0 && index < this.itemState.Length)
                {
                    this.selection.Add(index);
                    // Writing 2 also clears the hidden bit, so newly selected items become
                    // visible.
                    this.itemState[index] = 2;
                }
            }
            this.UploadItemState();
            this.ViewChanged?.Invoke();
            if (fit && this.selection.Count > 0)
            {
                this.FitToSelection();
            }
        }

        /// <summary>
        /// Counts items whose hidden bit is set; 0 without a scene.
        /// </summary>
        public int HiddenCount
        {
            get
            {
                if (this.scene != null)
                {
                    return this.itemState.Count(state => (state & 1) != 0);
                }
                return 0;
            }
        }

        /// <summary>Box di sezione attorno alla selezione, oppure spento, oppure attorno a tutta la scena</summary>
        public void ToggleBox()
        {
            if (this.scene == null)
            {
                return;
            }
            // Three-way toggle. With a selection, the box wraps it with 1 unit of padding per side
            // and the view frames it. With no selection and the box on, the box turns off.
            // Otherwise the box wraps the whole scene, also padded by 1.
            if (this.selection.Count > 0)
            {
                float minX = float.MaxValue;
                float minY = float.MaxValue;
                float minZ = float.MaxValue;
                float maxX = float.MinValue;
                float maxY = float.MinValue;
                float maxZ = float.MinValue;
                foreach (int index in this.selection)
                {
                    PartBounds part = this.scene.Bounds[index];
                    minX = Math.Min(minX, part.MinX);
                    minY = Math.Min(minY, part.MinY);
                    minZ = Math.Min(minZ, part.MinZ);
                    maxX = Math.Max(maxX, part.MaxX);
                    maxY = Math.Max(maxY, part.MaxY);
                    maxZ = Math.Max(maxZ, part.MaxZ);
                }
                this.SetBox(minX - 1f, minY - 1f, minZ - 1f, maxX + 1f, maxY + 1f, maxZ + 1f);
                this.BoxOn = true;
                this.FitToSelection();
            }
            else if (this.BoxOn)
            {
                this.BoxOn = false;
            }
            else
            {
                this.SetBox(this.scene.MinX - 1f, this.scene.MinY - 1f, this.scene.MinZ - 1f, this.scene.MaxX + 1f, this.scene.MaxY + 1f, this.scene.MaxZ + 1f);
                this.BoxOn = true;
            }
            this.Invalidate();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// A null bottom turns the box off. Otherwise the box spans the whole scene in X and Y
        /// (padded by 1) and runs from bottom to top in Z, and the view frames it. top must have a
        /// value whenever bottom does.
        /// </summary>
        public void SetBoxHeightRange(double? bottom, double? top)
        {
            if (this.scene == null)
            {
                return;
            }
            if (!bottom.HasValue)
            {
                this.BoxOn = false;
                this.Invalidate();
                this.ViewChanged?.Invoke();
                return;
            }
            this.SetBox(this.scene.MinX - 1f, this.scene.MinY - 1f, (float)bottom.Value, this.scene.MaxX + 1f, this.scene.MaxY + 1f, (float)top!.Value);
            this.BoxOn = true;
            this.FrameBounds(this.boxMin[0], this.boxMin[1], this.boxMin[2], this.boxMax[0], this.boxMax[1], this.boxMax[2], true);
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Stores the corners as given; callers pass the minimum corner first.
        /// </summary>
        private void SetBox(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
        {
            this.boxMin[0] = minX;
            this.boxMin[1] = minY;
            this.boxMin[2] = minZ;
            this.boxMax[0] = maxX;
            this.boxMax[1] = maxY;
            this.boxMax[2] = maxZ;
        }

        private void ShowStatus(string text)
        {
            this.StatusMessage?.Invoke(text);
        }

        /// <summary>Maniglie al centro delle sei facce del box: -X, +X, -Y, +Y, -Z, +Z</summary>
        private IEnumerable<Vector3D> BoxHandles()
        {
            // The centres are computed in float and then widened to double.
            double centerX = (this.boxMin[0] + this.boxMax[0]) / 2f;
            double centerY = (this.boxMin[1] + this.boxMax[1]) / 2f;
            double centerZ = (this.boxMin[2] + this.boxMax[2]) / 2f;
            yield return new Vector3D(this.boxMin[0], centerY, centerZ);
            yield return new Vector3D(this.boxMax[0], centerY, centerZ);
            yield return new Vector3D(centerX, this.boxMin[1], centerZ);
            yield return new Vector3D(centerX, this.boxMax[1], centerZ);
            yield return new Vector3D(centerX, centerY, this.boxMin[2]);
            yield return new Vector3D(centerX, centerY, this.boxMax[2]);
        }

        /// <summary>
        /// Projects a model point to window pixels, with y growing downward. The matrix is read in
        /// column-major order, the same order it is passed to GL untransposed. Points at or behind
        /// the eye plane (w ≤ 1e-9) return false, and callers skip them.
        /// </summary>
        private bool Project(double[] mvp, Vector3D point, out double screenX, out double screenY)
        {
            double clipX = mvp[0] * point.X + mvp[4] * point.Y + mvp[8] * point.Z + mvp[12];
            double clipY = mvp[1] * point.X + mvp[5] * point.Y + mvp[9] * point.Z + mvp[13];
            double clipW = mvp[3] * point.X + mvp[7] * point.Y + mvp[11] * point.Z + mvp[15];
            screenX = screenY = 0d;
            if (clipW <= 1e-09)
            {
                return false;
            }
            // Example: NDC (0, 0) in an 800×600 view maps to pixel (400, 300), and NDC y = 1 maps
            // to row 0.
            screenX = (clipX / clipW + 1d) / 2d * this.viewWidth;
            screenY = (1d - clipY / clipW) / 2d * this.viewHeight;
            return true;
        }

        /// <summary>
        /// Returns the handle nearest the cursor on screen within 13 pixels (169 = 13²), or -1.
        /// Handles behind the camera are skipped.
        /// </summary>
        private int HitBoxHandle(int x, int y)
        {
            if (!this.BoxOn)
            {
                return -1;
            }
            double[] mvp = this.ViewProjection();
            int result = -1;
            double best = 169d;
            int index = 0;
            foreach (Vector3D handle in this.BoxHandles())
            {
                double screenX, screenY;
                if (this.Project(mvp, handle, out screenX, out screenY))
                {
                    double distance = (screenX - x) * (screenX - x) + (screenY - y) * (screenY - y);
                    if (distance < best)
                    {
                        best = distance;
                        result = index;
                    }
                }
                index++;
            }
            return result;
        }

        /// <summary>
        /// Moves one box face with the mouse. Handle i controls axis i / 2, and odd handles move
        /// the max side. Projecting the handle and the handle plus one unit gives the axis's
        /// direction and length on screen. The mouse delta projected onto that vector gives the
        /// move in model units.
        /// </summary>
        private void DragBoxHandle(int dx, int dy)
        {
            int axis = this.dragHandle / 2;
            bool isMax = (this.dragHandle & 1) == 1;
            double[] mvp = this.ViewProjection();
            Vector3D handle = this.BoxHandles().ElementAt(this.dragHandle);
            Vector3D direction = new Vector3D(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
            double ax, ay, bx, by;
            // The step is dropped when the handle or its offset is behind the camera, or when the
            // axis points almost at the viewer (under 0.001 px on screen).
            if (!this.Project(mvp, handle, out ax, out ay) || !this.Project(mvp, handle + direction, out bx, out by))
            {
                return;
            }
            double screenDx = bx - ax;
            double screenDy = by - ay;
            double lengthSquared = screenDx * screenDx + screenDy * screenDy;
            if (lengthSquared < 1e-06)
            {
                return;
            }
            // Example: if one unit along the axis spans (20, 0) pixels, a mouse move of (10, 5)
            // gives (10·20 + 5·0) / 400 = 0.5 units.
            float delta = (float)((dx * screenDx + dy * screenDy) / lengthSquared);
            if (isMax)
            {
                // The moved face always stays at least 0.1 units from the opposite face.
                this.boxMax[axis] = Math.Max(this.boxMin[axis] + 0.1f, this.boxMax[axis] + delta);
            }
            else
            {
                this.boxMin[axis] = Math.Min(this.boxMax[axis] - 0.1f, this.boxMin[axis] + delta);
            }
            this.Invalidate();
        }

        /// <summary>
        /// Turns window messages into actions. Coordinates come from lParam as signed 16-bit
        /// values, so a captured drag outside the window gives negative values. Most handled
        /// messages set handled and return 0. WM_SIZE, WM_KEYUP, WM_KILLFOCUS and non-walk
        /// key-downs fall through to the base class.
        /// </summary>
        protected override nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            int x = (short)(lParam.ToInt64() & 65535L);
            int y = (short)(lParam.ToInt64() >> 16 & 65535L);
            // MK_SHIFT (4) and MK_CONTROL (8) in the wParam of mouse messages. They are only read
            // when handling mouse buttons and mouse moves.
            bool shift = (wParam.ToInt64() & 4L) != 0L;
            bool ctrl = (wParam.ToInt64() & 8L) != 0L;
            switch (msg)
            {
                case 15: // WM_PAINT
                    // ValidateRect is needed because Render does not call BeginPaint. Without it
                    // Windows would keep sending WM_PAINT.
                    this.Render();
                    ViewportHost.ValidateRect(hwnd, IntPtr.Zero);
                    handled = true;
                    return IntPtr.Zero;
                case 20: // WM_ERASEBKGND
                    // Returning nonzero tells Windows the background has been erased, so nothing
                    // clears the window over the GL frame before painting.
                    handled = true;
                    return 1;
                case 5: // WM_SIZE
                    // The low and high words of lParam are the new client width and height.
                    this.viewWidth = Math.Max(1, x);
                    this.viewHeight = Math.Max(1, y);
                    if (this.fitOnResize && this.viewWidth > 50 && this.viewHeight > 50)
                    {
                        this.fitOnResize = false;
                        this.ResetView();
                    }
                    this.Invalidate();
                    break;
                case 513: // WM_LBUTTONDOWN
                    // Focus brings key messages to this window; capture keeps mouse moves arriving
                    // while a drag leaves it.
                    ViewportHost.SetFocus(hwnd);
                    ViewportHost.SetCapture(hwnd);
                    this.leftDown = true;
                    this.dragging = false;
                    this.downX = this.lastMouseX = x;
                    this.downY = this.lastMouseY = y;
                    // The Home button comes before the cube and the box handles. The press is used
                    // up and leftDown cleared, so the release does nothing more.
                    if (this.IsOverHome(x, y))
                    {
                        this.leftDown = false;
                        this.GoHome();
                        handled = true;
                        return IntPtr.Zero;
                    }
                    this.cubeDrag = this.IsOverCube(x, y);
                    if (this.cubeDrag)
                    {
                        // A cube drag orbits around the pivot centre rather than around the
                        // previous target.
                        this.target = this.PivotCenter(false);
                        this.dragHandle = -1;
                    }
                    else
                    {
                        this.dragHandle = this.HitBoxHandle(x, y);
                    }
                    handled = true;
                    return IntPtr.Zero;
                case 514: // WM_LBUTTONUP
                    ViewportHost.ReleaseCapture();
                    // A click on the cube without dragging flies to the face, edge or corner under
                    // the cursor. A cube drag has already orbited during the mouse moves.
                    if (this.leftDown && this.cubeDrag)
                    {
                        int faceX, faceY, faceZ;
                        if (!this.dragging && this.HitCube(x, y, out faceX, out faceY, out faceZ))
                        {
                            this.OrbitToDirection(faceX, faceY, faceZ, false);
                        }
                        this.leftDown = false;
                        this.cubeDrag = false;
                        handled = true;
                        return IntPtr.Zero;
                    }
                    // A plain click (no drag and no handle) measures in StartAlt mode and selects
                    // otherwise, where Ctrl toggles and Shift adds. A finished rubber band selects
                    // by rectangle, using crossing when released left of the press point.
                    if (this.leftDown && !this.dragging && this.dragHandle < 0)
                    {
                        if (this.Mode == LinkKind.StartAlt)
                        {
                            this.PickMeasurePoint(x, y);
                        }
                        else
                        {
                            this.ClickSelect(x, y, ctrl, shift);
                        }
                    }
                    else if (this.leftDown && this.rubberBandActive)
                    {
                        this.rubberBandActive = false;
                        this.SelectInRectangle(this.downX, this.downY, x, y, x < this.downX, ctrl | shift);
                    }
                    this.leftDown = false;
                    this.dragHandle = -1;
                    this.rubberBandActive = false;
                    this.Invalidate();
                    handled = true;
                    return IntPtr.Zero;
                case 515: // WM_LBUTTONDBLCLK
                    // Windows sends this in place of the second button-down of a double click. It
                    // selects like a single click.
                    this.ClickSelect(x, y, ctrl, shift);
                    handled = true;
                    return IntPtr.Zero;
                case 517: // WM_RBUTTONUP
                    // In Start mode, a right click on an unselected item makes it the only
                    // selection before SelectionClicked is raised. A right click on empty space
                    // keeps the current selection.
                    if (this.Mode == LinkKind.Start)
                    {
                        Vector3D point;
                        bool hit;
                        int item = this.Pick(x, y, out point, out hit);
                        if (item >= 0 && !this.selection.Contains(item))
                        {
                            this.ClickSelect(x, y, false, false);
                        }
                        if (this.selection.Count > 0)
                        {
                            this.SelectionClicked?.Invoke();
                        }
                    }
                    handled = true;
                    return IntPtr.Zero;
                case 519: // WM_MBUTTONDOWN
                    ViewportHost.SetFocus(hwnd);
                    ViewportHost.SetCapture(hwnd);
                    this.middleDown = true;
                    this.lastMouseX = x;
                    this.lastMouseY = y;
                    // A middle press makes the surface point under the cursor the orbit and zoom
                    // pivot, or the pivot centre on a miss.
                    this.SetPivot(x, y);
                    handled = true;
                    return IntPtr.Zero;
                case 520: // WM_MBUTTONUP
                    ViewportHost.ReleaseCapture();
                    this.middleDown = false;
                    handled = true;
                    return IntPtr.Zero;
                case 521: // WM_MBUTTONDBLCLK
                    // A middle double click frames the selection, or everything visible when
                    // nothing is selected.
                    this.FitToSelection();
                    handled = true;
                    return IntPtr.Zero;
                case 512: // WM_MOUSEMOVE
                    {
                        int dx = x - this.lastMouseX;
                        int dy = y - this.lastMouseY;
                        this.lastMouseX = x;
                        this.lastMouseY = y;
                        // A left drag orbits when it started on the cube, otherwise moves a box
                        // handle, otherwise acts by mode. A middle drag pans, or orbits with
                        // Shift. With no button held, hover updates go to the cube and Home button
                        // while the cursor is over them or has just left them, and to the box
                        // handles otherwise.
                        if (this.leftDown)
                        {
                            if (Math.Abs(x - this.downX) + Math.Abs(y - this.downY) > 4)
                            {
                                this.dragging = true;
                            }
                            if (this.dragging)
                            {
                                if (this.cubeDrag)
                                {
                                    this.Orbit(dx, dy);
                                }
                                else if (this.dragHandle >= 0)
                                {
                                    this.DragBoxHandle(dx, dy);
                                }
                                else if (this.Mode == LinkKind.End)
                                {
                                    this.Look(dx, dy);
                                }
                                else if (this.Mode == LinkKind.Start)
                                {
                                    this.rubberBandActive = true;
                                    this.Invalidate();
                                }
                            }
                        }
                        else if (this.middleDown)
                        {
                            if (shift)
                            {
                                this.Orbit(dx, dy);
                            }
                            else
                            {
                                this.Pan(dx, dy);
                            }
                        }
                        else if (this.IsOverCube(x, y) || this.IsOverHome(x, y) || this.cubeHover || this.homeHover)
                        {
                            this.UpdateCubeHover(x, y);
                        }
                        else if (this.BoxOn)
                        {
                            int handle = this.HitBoxHandle(x, y);
                            if (handle != this.hoverHandle)
                            {
                                this.hoverHandle = handle;
                                this.Invalidate();
                            }
                        }
                        handled = true;
                        return IntPtr.Zero;
                    }
                case 522: // WM_MOUSEWHEEL
                    {
                        ClientPoint point = new ClientPoint() { X = x, Y = y };
                        // WM_MOUSEWHEEL carries screen coordinates, so they are converted to
                        // client coordinates first.
                        ViewportHost.ScreenToClient(hwnd, ref point);
                        int delta = (short)(wParam.ToInt64() >> 16 & 65535L);
                        // One wheel notch is 120. Smaller deltas from fine-grained wheels count as
                        // one step in their direction. Example: 240 gives 2 steps, 60 gives 1 and
                        // -30 gives -1.
                        this.Zoom(point.X, point.Y, delta / 120 == 0 ? Math.Sign(delta) : delta / 120);
                        handled = true;
                        return IntPtr.Zero;
                    }
                case 258: // WM_CHAR
                    {
                        char typed = char.ToUpperInvariant((char)wParam.ToInt64());
                        // In End mode, characters that appear in a resource string (compared in
                        // upper case) are swallowed. All other characters go to CharTyped with
                        // their original case.
                        if (this.Mode == LinkKind.End && global::Resources.Strings.CNg().IndexOf(typed) >= 0)
                        {
                            handled = true;
                            return IntPtr.Zero;
                        }
                        this.CharTyped?.Invoke((char)wParam.ToInt64());
                        handled = true;
                        return IntPtr.Zero;
                    }
                case 256: // WM_KEYDOWN
                    {
                        int key = (int)wParam.ToInt64();
                        // Keys 112 to 123 are F1 to F12, which are forwarded to
                        // FunctionKeyPressed.
                        if (key >= 112 && key <= 123)
                        {
                            this.FunctionKeyPressed?.Invoke(key);
                            handled = true;
                            return IntPtr.Zero;
                        }
                        if (this.Mode == LinkKind.End && ViewportHost.IsWalkKey(key))
                        {
                            // The walk timer starts only with the first held key. Auto-repeat
                            // key-downs just add the key to the set again.
                            if (this.pressedKeys.Count == 0)
                            {
                                this.lastWalkTick = DateTime.Now;
                                ViewportHost.SetTimer(hwnd, (nint)2, 15u, IntPtr.Zero);
                            }
                            this.pressedKeys.Add(key);
                            handled = true;
                            return IntPtr.Zero;
                        }
                        break;
                    }
                case 257: // WM_KEYUP
                    this.pressedKeys.Remove((int)wParam.ToInt64());
                    break;
                case 8: // WM_KILLFOCUS
                    // Losing focus drops the held keys, so WalkTick stops its timer on its next
                    // tick even though no key-up arrives.
                    this.pressedKeys.Clear();
                    break;
                case 275: // WM_TIMER
                    // Timer ids: 2 walk, 3 orbit animation, 4 flight animation. Any other id is
                    // treated as the detail-restore timer 1.
                    if (wParam.ToInt64() == 2L)
                    {
                        this.WalkTick();
                        handled = true;
                        return IntPtr.Zero;
                    }
                    if (wParam.ToInt64() == 3L)
                    {
                        this.OrbitTick();
                        handled = true;
                        return IntPtr.Zero;
                    }
                    if (wParam.ToInt64() == 4L)
                    {
                        this.AnimateTick();
                        handled = true;
                        return IntPtr.Zero;
                    }
                    ViewportHost.KillTimer(hwnd, (nint)1);
                    if (this.reducedDetail)
                    {
                        this.reducedDetail = false;
                        this.Invalidate();
                    }
                    handled = true;
                    return IntPtr.Zero;
                case 135: // WM_GETDLGCODE
                    handled = true;
                    // 4 is DLGC_WANTALLKEYS, which asks the host to send arrows, Tab and other
                    // keys to this window.
                    return 4;
            }
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        /// <summary>
        /// Makes the surface point under the cursor the new target. On a miss it falls back to the
        /// centre of the box, the selection or the visible items.
        /// </summary>
        private void SetPivot(int x, int y)
        {
            Vector3D point;
            bool hit;
            this.Pick(x, y, out point, out hit);
            this.target = hit ? point : this.PivotCenter(false);
        }

        /// <summary>
        /// Selects one item. Without modifiers the old selection is cleared first, so clicking
        /// empty space deselects everything. With toggle an already-selected item is removed; in
        /// every other case the item is added.
        /// </summary>
        private void ClickSelect(int x, int y, bool toggle, bool add)
        {
            Vector3D point;
            bool hit;
            int item = this.Pick(x, y, out point, out hit);
            if (!toggle && !add)
            {
                foreach (int index in this.selection)
                {
                    this.itemState[index] = (byte)(this.itemState[index] & -3);
                }
                this.selection.Clear();
            }
            if (item >= 0)
            {
                if (toggle && this.selection.Contains(item))
                {
                    this.selection.Remove(item);
                    this.itemState[item] = (byte)(this.itemState[item] & -3);
                }
                else
                {
                    this.selection.Add(item);
                    this.itemState[item] |= 2;
                }
            }
            this.UploadItemState();
            this.ViewChanged?.Invoke();
        }

        /// <summary>
        /// Goes through SetSelection so bit 2 is cleared, the state is uploaded and listeners are
        /// notified.
        /// </summary>
        public void ClearSelection()
        {
            this.SetSelection(new int[0], false);
        }

        /// <summary>
        /// Narrows a 16-element matrix to floats for the uniform upload, keeping the element order.
        /// </summary>
        private static float[] ToFloats(double[] matrix)
        {
            float[] result = new float[16];
            for (int i = 0; i < 16; i++)
            {
                result[i] = (float)matrix[i];
            }
            return result;
        }

        /// <summary>
        /// Null after a successful initialisation; otherwise the failure text, for the host to
        /// display.
        /// </summary>
        public string? GlError
        {
            get
            {
                return this.glError;
            }
        }

        /// <summary>
        /// Label for face index 0 to 5, in CubeFaces order; any other index throws.
        /// </summary>
        private static string CubeFaceLabel(int face)
        {
            return new string[] { global::Resources.Strings.CNH(), global::Resources.Strings.CNh(), global::Resources.Strings.CNI(), global::Resources.Strings.CNi(), global::Resources.Strings.CNJ(), global::Resources.Strings.CNj() }[face];
        }

        /// <summary>
        /// Builds the view cube: 6 quads of two triangles each (36 vertices of 5 floats, position
        /// then uv) and a 128×128 label texture per face. Any exception leaves cubeReady false.
        /// </summary>
        private void InitViewCube()
        {
            try
            {
                this.cubeProgram = GlNative.CompileProgram(global::Resources.Strings.CNK(), global::Resources.Strings.CNk());
                List<float> cubeVertices = new List<float>();
                void AddVertex(Vector3D p, float u, float v)
                {
                    cubeVertices.AddRange(new float[] { (float)p.X, (float)p.Y, (float)p.Z, u, v });
                }
                for (int face = 0; face < 6; face++)
                {
                    double[] dir = CubeFaces[face];
                    Vector3D c = new Vector3D(dir[0], dir[1], dir[2]);
                    Vector3D u = new Vector3D(dir[3], dir[4], dir[5]);
                    Vector3D v = new Vector3D(dir[6], dir[7], dir[8]);
                    // Corners of a face quad centred at c with half-extents u and v. With unit
                    // vectors the cube spans -1 to 1 on every axis, which HitCube relies on.
                    Vector3D p00 = c - u - v;
                    Vector3D p10 = c + u - v;
                    Vector3D p11 = c + u + v;
                    Vector3D p01 = c - u + v;
                    // The label image starts with its top row, and GL stores that row at t = 0.
                    // The +v edge therefore gets t = 0, so labels read upright.
                    AddVertex(p00, 0f, 1f);
                    AddVertex(p10, 1f, 1f);
                    AddVertex(p11, 1f, 0f);
                    AddVertex(p00, 0f, 1f);
                    AddVertex(p11, 1f, 0f);
                    AddVertex(p01, 0f, 0f);
                }
                this.cubeVao = GlNative.GenerateName(GlNative.GenVertexArraysFn);
                this.cubeVbo = GlNative.GenerateName(GlNative.GenBuffersFn);
                GlNative.BindVertexArrayFn(this.cubeVao);
                GlNative.BindBufferFn(34962u, this.cubeVbo);
                float[] data = cubeVertices.ToArray();
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    GlNative.BufferDataFn(34962u, data.Length * 4, pin.AddrOfPinnedObject(), 35044u);
                }
                finally
                {
                    pin.Free();
                }
                GlNative.EnableVertexAttribArrayFn(0u);
                GlNative.VertexAttribPointerFn(0u, 3, 5126u, false, 20, IntPtr.Zero);
                GlNative.EnableVertexAttribArrayFn(1u);
                GlNative.VertexAttribPointerFn(1u, 2, 5126u, false, 20, 12);
                GlNative.BindVertexArrayFn(0u);
                GlNative.GenTextures(6, this.cubeTextures);
                for (int face = 0; face < 6; face++)
                {
                    GlNative.BindTexture(3553u, this.cubeTextures[face]);
                    // Linear filtering (9729) and clamp-to-edge wrapping (33071) on both axes, so
                    // no texels bleed in from the opposite edge.
                    GlNative.TexParameteri(3553u, 10241u, 9729);
                    GlNative.TexParameteri(3553u, 10240u, 9729);
                    GlNative.TexParameteri(3553u, 10242u, 33071);
                    GlNative.TexParameteri(3553u, 10243u, 33071);
                    // Stored as RGBA8 from BGRA bytes (32993), which matches the Pbgra32 byte
                    // order that RenderLabel produces.
                    GlNative.TexImage2D(3553u, 0, 32856, 128, 128, 0, 32993u, 5121u, ViewportHost.RenderLabel(ViewportHost.CubeFaceLabel(face)));
                }
                GlNative.BindTexture(3553u, 0u);
                this.cubeReady = true;
            }
            catch
            {
                this.cubeReady = false;
            }
        }

        /// <summary>
        /// Draws a label with WPF: a light square with a grey 6-pixel border and centred semi-bold
        /// text, size 22 for labels longer than 4 characters and 26 otherwise. The result is a
        /// 128×128 bitmap at 96 dpi. Returns 65,536 bytes: 128 rows of 512 bytes, 4 bytes per
        /// pixel.
        /// </summary>
        private static byte[] RenderLabel(string text)
        {
            System.Windows.Media.DrawingVisual visual = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(236, 239, 243)), new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(154, 163, 174)), 6.0), new System.Windows.Rect(0.0, 0.0, 128.0, 128.0));
                System.Windows.Media.FormattedText formatted = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily(global::Resources.Strings.BJ()), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal), text.Length > 4 ? 22.0 : 26.0, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 49, 58)), 1.0);
                context.DrawText(formatted, new System.Windows.Point((128.0 - formatted.Width) / 2.0, (128.0 - formatted.Height) / 2.0));
            }
            System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(128, 128, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            byte[] pixels = new byte[65536];
            bitmap.CopyPixels(pixels, 512, 0);
            return pixels;
        }

        /// <summary>
        /// Camera for the cube: 5 units from the origin, opposite the main view direction, with the
        /// main Up vector, so the cube turns with the model. The projection is a fixed matrix that
        /// does not depend on the window size, since the cube has its own square viewport.
        /// </summary>
        private double[] CubeViewProjection()
        {
            double[] view = Matrix4Utils.LookAt(this.Fwd * -5.0, new Vector3D(0.0, 0.0, 0.0), this.Up);
            return Matrix4Utils.Multiply(new double[] { 0.5128205128205129, 0.0, 0.0, 0.0, 0.0, 0.5128205128205129, 0.0, 0.0, 0.0, 0.0, -0.10050251256281408, 0.0, 0.0, 0.0, -1.0100502512562815, 1.0 }, view);
        }

        /// <summary>
        /// The cube area is a 96-pixel square set 12 pixels in from the top and right edges, in
        /// window pixels.
        /// </summary>
        private bool IsOverCube(int x, int y)
        {
            return this.cubeReady && x >= this.viewWidth - 96 - 12 && x <= this.viewWidth - 12 && y >= 12 && y <= 96 + 12;
        }

        /// <summary>
        /// Draws the cube into a 96×96 viewport in the top-right corner, and skips it when the view
        /// is under 192 pixels in either direction. GL viewports count from the bottom, so
        /// viewHeight - 108 places it 12 pixels below the top.
        /// </summary>
        private void DrawViewCube()
        {
            if (!this.cubeReady || this.viewWidth < 192 || this.viewHeight < 192)
            {
                return;
            }
            GlNative.Viewport(this.viewWidth - 96 - 12, this.viewHeight - 96 - 12, 96, 96);
            // Clears only depth (256), so the scene's depth cannot hide the cube while the colour
            // already drawn stays.
            GlNative.Clear(256u);
            GlNative.Enable(2929u);
            GlNative.DepthFunc(515u);
            float[] mvp = ViewportHost.ToFloats(this.CubeViewProjection());
            GlNative.UseProgramFn(this.cubeProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.cubeProgram, global::Resources.Strings.Cmu()), 1, false, mvp);
            GlNative.Uniform1iFn(GlNative.GetUniformLocationFn(this.cubeProgram, global::Resources.Strings.CNL()), 0);
            GlNative.ActiveTextureFn(33984u);
            GlNative.BindVertexArrayFn(this.cubeVao);
            for (int face = 0; face < 6; face++)
            {
                GlNative.BindTexture(3553u, this.cubeTextures[face]);
                GlNative.DrawArrays(4u, face * 6, 6);
            }
            GlNative.BindVertexArrayFn(0u);
            GlNative.BindTexture(3553u, 0u);
            // Covers the hovered face, edge or corner with a translucent blue box, without writing
            // depth.
            if (this.cubeHover)
            {
                GlNative.UseProgramFn(this.lineProgram);
                GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmu()), 1, false, mvp);
                GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy()), 0.13f, 0.55f, 0.95f, 0.55f);
                GlNative.Enable(3042u);
                GlNative.BlendFunc(770u, 771u);
                GlNative.DepthMask(false);
                this.DrawDynamic(ViewportHost.CubeHighlight(this.hoverX, this.hoverY, this.hoverZ), 4u);
                GlNative.DepthMask(true);
                GlNative.Disable(3042u);
            }
            // Restores the full viewport before the Home button, which is drawn in full-window
            // NDC.
            GlNative.Viewport(0, 0, this.viewWidth, this.viewHeight);
            this.DrawHomeButton();
        }

        /// <summary>Bordo sinistro del pulsante Home, accanto al cubo vista</summary>
        private int HomeLeft
        {
            get
            {
                // Example: in a 1000-pixel-wide view this is 1000 - 96 - 12 - 18 - 2 = 872. The
                // button then spans x 872 to 890 and y 12 to 30, 2 pixels left of the cube area.
                return this.viewWidth - 96 - 12 - 18 - 2;
            }
        }

        private bool IsOverHome(int x, int y)
        {
            return this.cubeReady && x >= this.HomeLeft && x <= this.HomeLeft + 18 && y >= 12 && y <= 30;
        }

        /// <summary>Icona a casetta del pulsante Home</summary>
        private void DrawHomeButton()
        {
            List<float> vertices = new List<float>();
            double ToNdcX(double x)
            {
                return 2d * x / this.viewWidth - 1d;
            }
            double ToNdcY(double y)
            {
                return 1d - 2d * y / this.viewHeight;
            }
            void AddLine(double x1, double y1, double x2, double y2)
            {
                vertices.AddRange(new float[] { (float)ToNdcX(x1), (float)ToNdcY(y1), 0f, (float)ToNdcX(x2), (float)ToNdcY(y2), 0f });
            }
            // Icon geometry in pixels: a 14-pixel square set 2 pixels inside the button. The roof
            // runs from the top to 45% down, the walls stand at 15% and 85%, and the door is 24%
            // wide and 30% tall.
            double left = this.HomeLeft + 2;
            double top = 14.0;
            double size = 14.0;
            double middle = left + size / 2.0;
            double roofTop = top;
            double eaves = top + size * 0.45;
            double bottom = top + size;
            AddLine(left, eaves, middle, roofTop);
            AddLine(middle, roofTop, left + size, eaves);
            AddLine(left + size * 0.15, eaves, left + size * 0.15, bottom);
            AddLine(left + size * 0.85, eaves, left + size * 0.85, bottom);
            AddLine(left + size * 0.15, bottom, left + size * 0.85, bottom);
            AddLine(middle - size * 0.12, bottom, middle - size * 0.12, bottom - size * 0.3);
            AddLine(middle + size * 0.12, bottom, middle + size * 0.12, bottom - size * 0.3);
            AddLine(middle - size * 0.12, bottom - size * 0.3, middle + size * 0.12, bottom - size * 0.3);
            double[] identity = { 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0, 0.0, 0.0, 0.0, 0.0, 1.0 };
            GlNative.Disable(2929u);
            GlNative.UseProgramFn(this.lineProgram);
            GlNative.UniformMatrixFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmu()), 1, false, ViewportHost.ToFloats(identity));
            if (this.homeHover)
            {
                GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy()), 0.13f, 0.55f, 0.95f, 1f);
            }
            else
            {
                GlNative.Uniform4fFn(GlNative.GetUniformLocationFn(this.lineProgram, global::Resources.Strings.Cmy()), 0.62f, 0.66f, 0.72f, 1f);
            }
            GlNative.LineWidth(1.6f);
            this.DrawDynamic(vertices.ToArray(), 1u);
            GlNative.Enable(2929u);
        }

        /// <summary>Vista isometrica, poi inquadra tutto ciò che è visibile</summary>
        private void GoHome()
        {
            // Orbits to view from (1, -1, 1), which gives yaw 3π/4 and pitch ≈ -0.615 rad. With
            // ignoreSelection the orbit centres on the visible items rather than the box or
            // selection, and FitVisible then frames them.
            this.fitAfterOrbit = true;
            this.OrbitToDirection(1, -1, 1, true);
        }

        /// <summary>Triangoli che evidenziano la faccia, lo spigolo o il vertice del cubo sotto il cursore</summary>
        private static float[] CubeHighlight(int x, int y, int z)
        {
            // Each axis sign picks a slab: -1 gives -1.02..-0.6, 0 gives -0.6..0.6 and 1 gives
            // 0.6..1.02. Signs (1, 0, 0) cover the +X face, (1, 1, 0) a bar over the edge between
            // +X and +Y, and (1, 1, 1) a corner block. The 1.02 bound lies just outside the cube,
            // so the highlight sits over the labels.
            float x0 = ViewportHost.CubeMinCoord(x);
            float x1 = ViewportHost.CubeMaxCoord(x);
            float y0 = ViewportHost.CubeMinCoord(y);
            float y1 = ViewportHost.CubeMaxCoord(y);
            float z0 = ViewportHost.CubeMinCoord(z);
            float z1 = ViewportHost.CubeMaxCoord(z);
            float[][] corners = new float[][] { new float[] { x0, y0, z0 }, new float[] { x1, y0, z0 }, new float[] { x1, y1, z0 }, new float[] { x0, y1, z0 }, new float[] { x0, y0, z1 }, new float[] { x1, y0, z1 }, new float[] { x1, y1, z1 }, new float[] { x0, y1, z1 } };
            // Twelve triangles (36 vertices) covering the six sides of that box, built from its 8
            // corners by index.
            return new int[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 }.SelectMany(i => corners[i]).ToArray();
        }

        /// <summary>
        /// Finds the part of the cube under the cursor. The pixel becomes NDC in the cube viewport
        /// and is unprojected at both depth ends to form a ray. The ray is intersected with the
        /// -1..1 cube by the slab method, and the entry point gives a sign per axis wherever a
        /// coordinate's magnitude exceeds 0.6.
        /// </summary>
        private bool HitCube(int x, int y, out int faceX, out int faceY, out int faceZ)
        {
            faceX = faceY = faceZ = 0;
            if (!this.IsOverCube(x, y))
            {
                return false;
            }
            // Cube-viewport NDC: x is measured from the viewport's left edge at viewWidth - 108,
            // and y from 12 pixels below the top, flipped so up is positive.
            double ndcX = 2.0 * (x - (this.viewWidth - 96 - 12)) / 96.0 - 1.0;
            double ndcY = 1.0 - 2.0 * (y - 12) / 96.0;
            double[]? inverse = Matrix4Utils.Invert(this.CubeViewProjection());
            if (inverse == null)
            {
                return false;
            }
            Vector3D origin = Matrix4Utils.TransformPoint(inverse, ndcX, ndcY, -1.0);
            Vector3D ray = Matrix4Utils.TransformPoint(inverse, ndcX, ndcY, 1.0) - origin;
            double enter = double.MinValue;
            double exit = double.MaxValue;
            double[] start = { origin.X, origin.Y, origin.Z };
            double[] direction = { ray.X, ray.Y, ray.Z };
            // Slab test: for each axis the ray's entry and exit parameters are put in order and
            // the shared interval is narrowed. A ray parallel to an axis misses if it starts
            // outside that slab.
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(direction[axis]) < 1e-12)
                {
                    if (start[axis] < -1.0 || start[axis] > 1.0)
                    {
                        return false;
                    }
                }
                else
                {
                    double t0 = (-1.0 - start[axis]) / direction[axis];
                    double t1 = (1.0 - start[axis]) / direction[axis];
                    if (t0 > t1)
                    {
                        double swap = t0;
                        t0 = t1;
                        t1 = swap;
                    }
                    enter = Math.Max(enter, t0);
                    exit = Math.Min(exit, t1);
                }
            }
            if (enter > exit)
            {
                return false;
            }
            // Example: an entry point of (1, 0.8, -0.2) gives signs (1, 1, 0), the vertical edge
            // between +X and +Y.
            Vector3D hitPoint = origin + ray * enter;
            faceX = ViewportHost.AxisSign(hitPoint.X);
            faceY = ViewportHost.AxisSign(hitPoint.Y);
            faceZ = ViewportHost.AxisSign(hitPoint.Z);
            return faceX != 0 || faceY != 0 || faceZ != 0;
        }

        /// <summary>Orbita animata fino a guardare dalla direzione indicata</summary>
        private void OrbitToDirection(int x, int y, int z, bool ignoreSelection = false)
        {
            // The view direction is the opposite of the clicked direction, since the camera looks
            // at the cube centre from that side. Example: the +Z face (0, 0, 1) gives a view
            // straight down, with pitch clamped to -1.569.
            Vector3D direction = new Vector3D(x, y, z).Normalized() * -1.0;
            double newPitch = Math.Asin(Math.Max(-1.0, Math.Min(1.0, direction.Z)));
            // Looking straight up or down has no defined yaw, so π/2 is used.
            double newYaw = x == 0 && y == 0 ? 1.5707963267948966 : Math.Atan2(direction.Y, direction.X);
            newPitch = Math.Max(-1.569, Math.Min(1.569, newPitch));
            // The orbit centres on PivotCenter and keeps the current distance from the eye (at
            // least 1) throughout the turn.
            this.target = this.PivotCenter(ignoreSelection);
            this.orbitDistance = Math.Max(1.0, (this.eye - this.target).Len);
            this.orbitYawFrom = this.yaw;
            this.orbitPitchFrom = this.pitch;
            // The yaw change is wrapped into -π..π so the orbit turns the short way. Example:
            // going from yaw 3.0 to -3.0, the turn becomes about 0.28 instead of -6.0.
            double turn = newYaw - this.yaw;
            while (turn > Math.PI)
            {
                turn -= 2.0 * Math.PI;
            }
            while (turn < -Math.PI)
            {
                turn += 2.0 * Math.PI;
            }
            this.orbitYawTo = this.yaw + turn;
            this.orbitPitchTo = newPitch;
            this.orbitStart = DateTime.Now;
            ViewportHost.SetTimer(this.windowHandle, (nint)3, 15u, IntPtr.Zero);
        }

        /// <summary>
        /// Eases yaw and pitch with smoothstep over 0.35 s and keeps the eye orbitDistance behind
        /// target along the new Fwd. At the end it stops timer 3 and runs the FitVisible that
        /// GoHome requested.
        /// </summary>
        private void OrbitTick()
        {
            double progress = Math.Min(1.0, (DateTime.Now - this.orbitStart).TotalSeconds / 0.35);
            double eased = progress * progress * (3.0 - 2.0 * progress);
            this.yaw = this.orbitYawFrom + (this.orbitYawTo - this.orbitYawFrom) * eased;
            this.pitch = this.orbitPitchFrom + (this.orbitPitchTo - this.orbitPitchFrom) * eased;
            this.eye = this.target - this.Fwd * this.orbitDistance;
            this.ReduceDetailWhileMoving();
            this.Invalidate();
            if (progress >= 1.0)
            {
                ViewportHost.KillTimer(this.windowHandle, (nint)3);
                if (this.fitAfterOrbit)
                {
                    this.fitAfterOrbit = false;
                    this.FitVisible();
                }
            }
        }

        /// <summary>
        /// Frames the combined bounds of every item that passes IsItemInBox and has geometry, with
        /// animation. Does nothing when no such item exists.
        /// </summary>
        private void FitVisible()
        {
            if (this.scene == null)
            {
                return;
            }
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            for (int i = 0; i < this.scene.Bounds.Count; i++)
            {
                if (this.IsItemInBox(i))
                {
                    PartBounds part = this.scene.Bounds[i];
                    if (!(part.MaxX < part.MinX))
                    {
                        minX = Math.Min(minX, part.MinX);
                        minY = Math.Min(minY, part.MinY);
                        minZ = Math.Min(minZ, part.MinZ);
                        maxX = Math.Max(maxX, part.MaxX);
                        maxY = Math.Max(maxY, part.MaxY);
                        maxZ = Math.Max(maxZ, part.MaxZ);
                    }
                }
            }
            if (minX <= maxX)
            {
                this.FrameBounds(minX, minY, minZ, maxX, maxY, maxZ, true);
            }
        }

        /// <summary>Centro del box, della selezione o di tutto ciò che è visibile</summary>
        private Vector3D PivotCenter(bool ignoreSelection = false)
        {
            // Order of preference: the box centre when the box is on (unless ignoreSelection is
            // set), then the selection, then all visible items. Without a scene, or with no usable
            // bounds, target is returned unchanged.
            if (this.scene == null)
            {
                return this.target;
            }
            if (this.BoxOn && !ignoreSelection)
            {
                return new Vector3D((this.boxMin[0] + this.boxMax[0]) / 2f, (this.boxMin[1] + this.boxMax[1]) / 2f, (this.boxMin[2] + this.boxMax[2]) / 2f);
            }
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            IEnumerable<int> items;
            // ignoreSelection skips the selection as well, so GoHome centres on all visible items.
            if (this.selection.Count <= 0 || ignoreSelection)
            {
                items = Enumerable.Range(0, this.scene.Bounds.Count).Where(i => (this.itemState[i] & 1) == 0);
            }
            else
            {
                items = this.selection;
            }
            foreach (int index in items)
            {
                PartBounds part = this.scene.Bounds[index];
                if (!(part.MaxX < part.MinX))
                {
                    minX = Math.Min(minX, part.MinX);
                    minY = Math.Min(minY, part.MinY);
                    minZ = Math.Min(minZ, part.MinZ);
                    maxX = Math.Max(maxX, part.MaxX);
                    maxY = Math.Max(maxY, part.MaxY);
                    maxZ = Math.Max(maxZ, part.MaxZ);
                }
            }
            if (!(minX > maxX))
            {
                return new Vector3D((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0);
            }
            return this.target;
        }

        /// <summary>
        /// Updates hover state for the cube and the Home button, and repaints only when one of them
        /// changes.
        /// </summary>
        private void UpdateCubeHover(int x, int y)
        {
            int faceX, faceY, faceZ;
            bool over = this.HitCube(x, y, out faceX, out faceY, out faceZ);
            if (over != this.cubeHover || faceX != this.hoverX || faceY != this.hoverY || faceZ != this.hoverZ)
            {
                this.cubeHover = over;
                this.hoverX = faceX;
                this.hoverY = faceY;
                this.hoverZ = faceZ;
                this.Invalidate();
            }
            bool overHome = this.IsOverHome(x, y);
            if (overHome != this.homeHover)
            {
                this.homeHover = overHome;
                this.Invalidate();
            }
        }

        /// <summary>Per ogni faccia del cubo: centro, asse u, asse v</summary>
        private static readonly double[][] CubeFaces = new double[][] { new double[] { 0, 0, 1, 1, 0, 0, 0, 1, 0 }, new double[] { 0, 0, -1, -1, 0, 0, 0, 1, 0 }, new double[] { 0, -1, 0, 1, 0, 0, 0, 0, 1 }, new double[] { 0, 1, 0, -1, 0, 0, 0, 0, 1 }, new double[] { -1, 0, 0, 0, -1, 0, 0, 0, 1 }, new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 } };

        /// <summary>Estremo inferiore della zona evidenziata sul cubo per un segno d'asse -1, 0, 1</summary>
        internal static float CubeMinCoord(int sign)
        {
            if (sign >= 0)
            {
                if (sign <= 0)
                {
                    return -0.6f;
                }
                return 0.6f;
            }
            return -1.02f;
        }

        /// <summary>Estremo superiore della zona evidenziata sul cubo per un segno d'asse -1, 0, 1</summary>
        internal static float CubeMaxCoord(int sign)
        {
            if (sign >= 0)
            {
                if (sign <= 0)
                {
                    return 0.6f;
                }
                return 1.02f;
            }
            return -0.6f;
        }

        /// <summary>
        /// Classifies a coordinate on the cube surface with the same 0.6 threshold as the highlight
        /// slabs: 0.7 gives 1, 0.6 gives 0 and -0.9 gives -1.
        /// </summary>
        internal static int AxisSign(double value)
        {
            return value > 0.6 ? 1 : value < -0.6 ? -1 : 0;
        }

        /// <summary>
        /// Matches the Win32 window procedure signature; it is used to register DefWindowProc as
        /// the class procedure.
        /// </summary>
        private delegate nint WndProcFn(nint hWnd, uint msg, nint wParam, nint lParam);

        /// <summary>
        /// Passed by reference to ScreenToClient; its two ints match the layout of the Win32 POINT
        /// structure.
        /// </summary>
        private struct ClientPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Mirrors WNDCLASSEXW field by field. The Unicode charset marshals the string fields as
        /// wide strings, and Size must hold the marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct WindowClassInfo
        {
            public int Size;
            public uint Style;
            public nint WndProc;
            public int ClsExtra;
            public int WndExtra;
            public nint Instance;
            public nint Icon;
            public nint Cursor;
            public nint Background;
            public string? MenuName;
            public string? ClassName;
            public nint IconSmall;
        }
    }
}
