/*
 * Binds the program to the Windows OpenGL driver. Functions that opengl32.dll exports directly are
 * declared with DllImport, and the rest are fetched at run time through wglGetProcAddress into
 * static delegate fields. WGL requires a fixed order: take the window's device context with GetDC,
 * choose and set its pixel format, create a context and make it current, and only then call
 * LoadFunctions, because wglGetProcAddress resolves names against the context current on the
 * calling thread. Every delegate field stays null until LoadFunctions runs, and any whose lookup
 * failed stays null afterwards. CompileShader and CompileProgram are built on those delegates and
 * turn compile or link failures into exceptions that carry the driver's info log.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace App.Geometry;

internal static class GlNative
{
    /// <summary>
    /// Pixel format request handed by reference to ChoosePixelFormat and SetPixelFormat, so the
    /// native side reads the caller's copy in place.
    /// </summary>
    public struct PixelFormatDescriptor
    {
        public ushort Size;

        public ushort Version;

        public uint Flags;

        public byte PixelType;

        public byte ColorBits;

        public byte RedBits;

        public byte RedShift;

        public byte GreenBits;

        public byte GreenShift;

        public byte BlueBits;

        public byte BlueShift;

        public byte AlphaBits;

        public byte AlphaShift;

        public byte AccumBits;

        public byte AccumRedBits;

        public byte AccumGreenBits;

        public byte AccumBlueBits;

        public byte AccumAlphaBits;

        public byte DepthBits;

        public byte StencilBits;

        public byte AuxBuffers;

        public byte LayerType;

        public uint Reserved;

        public uint LayerMask;

        public uint VisibleMask;
    }

    /// <summary>
    /// Shared by the gen and delete functions: a count, then an array of that many names, which the
    /// gen functions fill and the delete functions read.
    /// </summary>
    public delegate void GenNamesDelegate(int p0, uint[] p1);

    /// <summary>
    /// Target, byte size, data pointer and usage hint; nint carries the pointer-sized size and data
    /// arguments, and a zero data pointer allocates storage without filling it.
    /// </summary>
    public delegate void BufferDataDelegate(uint p0, nint p1, nint p2, uint p3);

    /// <summary>
    /// Attribute index, component count, component type, normalize flag, stride in bytes, then the
    /// byte offset into the bound array buffer passed as a pointer-sized value.
    /// </summary>
    public delegate void VertexAttribPointerDelegate(uint p0, int p1, uint p2, bool p3, int p4, nint p5);

    public delegate void SingleHandleDelegate(uint p0);

    /// <summary>
    /// Shader handle, number of strings, the strings, and a parallel array of their lengths.
    /// </summary>
    public delegate void ShaderSourceDelegate(uint p0, int p1, string[] p2, int[] p3);

    /// <summary>
    /// Object handle, buffer capacity, the number of characters written, and the buffer; the
    /// marshaller lets native code fill the StringBuilder up to its capacity.
    /// </summary>
    public delegate void InfoLogDelegate(uint p0, int p1, out int p2, StringBuilder p3);

    public delegate void AttachDelegate(uint p0, uint p1);

    /// <summary>
    /// Uniform location, number of matrices, transpose flag, and the packed float values.
    /// </summary>
    public delegate void UniformMatrixDelegate(int p0, int p1, bool p2, float[] p3);

    public delegate void Uniform4fDelegate(int p0, float p1, float p2, float p3, float p4);

    public delegate void TexBufferDelegate(uint p0, uint p1, uint p2);

    public delegate void RenderbufferStorageDelegate(uint p0, uint p1, int p2, int p3);

    public delegate void ActiveTextureDelegate(uint p0);

    /// <summary>
    /// Carries the first missing function name through LoadFunction by reference, so all lookups in
    /// one LoadFunctions pass share a single record.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct ErrorHolder
    {
        public string ErrorMessage;
    }

    public delegate void BindDelegate(uint p0, uint p1);

    public delegate void BufferSubDataDelegate(uint p0, nint p1, nint p2, nint p3);

    /// <summary>
    /// Integer variant with no normalize flag, so components reach the shader as integers instead
    /// of being converted to floats.
    /// </summary>
    public delegate void VertexAttribIPointerDelegate(uint p0, int p1, uint p2, int p3, nint p4);

    public delegate uint CreateShaderDelegate(uint p0);

    public delegate void GetObjectIvDelegate(uint p0, uint p1, out int p2);

    public delegate uint CreateProgramDelegate();

    /// <summary>
    /// Returns -1 when the linked program has no active uniform of that name.
    /// </summary>
    public delegate int GetUniformLocationDelegate(uint p0, string p1);

    public delegate void Uniform3fDelegate(int p0, float p1, float p2, float p3);

    public delegate void Uniform1iDelegate(int p0, int p1);

    public delegate void FramebufferRenderbufferDelegate(uint p0, uint p1, uint p2, uint p3);

    public delegate uint CreateBufferDelegate(uint p0);

    /// <summary>
    /// OpenGL enumerant values passed as the uint arguments of the calls below; ColorBufferBit and
    /// DepthBufferBit are bit flags that can be ORed into one Clear mask.
    /// </summary>
    public const uint ColorBufferBit = 16384u;

    public const uint DepthBufferBit = 256u;

    public const uint Triangles = 4u;

    public const uint Points = 0u;

    public const uint DepthTest = 2929u;

    public const uint Blend = 3042u;

    public const uint CullFace = 2884u;

    public const uint PolygonOffsetFill = 32823u;

    public const uint SrcAlpha = 770u;

    public const uint OneMinusSrcAlpha = 771u;

    public const uint Lequal = 515u;

    public const uint FloatType = 5126u;

    public const uint UnsignedByte = 5121u;

    public const uint UnsignedInt = 5125u;

    public const uint ArrayBuffer = 34962u;

    public const uint ElementArrayBuffer = 34963u;

    public const uint DynamicCopy = 35050u;

    public const uint StaticDraw = 35044u;

    public const uint DynamicDraw = 35048u;

    public const uint VertexShader = 35633u;

    public const uint FragmentShader = 35632u;

    public const uint CompileStatus = 35713u;

    public const uint LinkStatus = 35714u;

    public const uint Texture0 = 33984u;

    public const uint R8ui = 33330u;

    public const uint Rgba8ui = 36220u;

    public const uint Texture2D = 3553u;

    public const uint TextureMinFilter = 10241u;

    public const uint TextureMagFilter = 10240u;

    public const uint Linear = 9729u;

    public const uint BgraFormat = 32993u;

    public const uint TextureWrapS = 10242u;

    public const uint TextureWrapT = 10243u;

    public const uint ClampToEdge = 33071u;

    public const uint Framebuffer = 36160u;

    public const uint Renderbuffer = 36161u;

    public const uint ColorAttachment0 = 36064u;

    public const uint DepthAttachment = 36096u;

    public const uint Rgba8 = 32856u;

    public const uint DepthComponent24 = 33190u;

    public const uint Rgba = 6408u;

    public const uint DepthComponent = 6402u;

    private const string OpenGlLibrary = "opengl32.dll";

    /// <summary>
    /// Null until LoadFunctions assigns it; a field whose lookup failed remains null, and invoking
    /// it throws NullReferenceException.
    /// </summary>
    public static GenNamesDelegate GenBuffersFn;

    public static GenNamesDelegate GenVertexArraysFn;

    public static GenNamesDelegate GenFramebuffersFn;

    public static GenNamesDelegate GenRenderbuffersFn;

    /// <summary>
    /// The delete functions reuse GenNamesDelegate because their count-and-array signature is the
    /// same.
    /// </summary>
    public static GenNamesDelegate DeleteBuffersFn;

    public static GenNamesDelegate DeleteVertexArraysFn;

    public static GenNamesDelegate DeleteFramebuffersFn;

    public static GenNamesDelegate DeleteRenderbuffersFn;

    public static BindDelegate BindBufferFn;

    public static BindDelegate BindFramebufferFn;

    public static BindDelegate BindRenderbufferFn;

    public static SingleHandleDelegate BindVertexArrayFn;

    public static SingleHandleDelegate EnableVertexAttribArrayFn;

    /// <summary>
    /// Compile and link report success only through the object's status, which CompileShader and
    /// CompileProgram query right after these calls.
    /// </summary>
    public static SingleHandleDelegate CompileShaderFn;

    public static SingleHandleDelegate LinkProgramFn;

    public static SingleHandleDelegate UseProgramFn;

    public static SingleHandleDelegate DeleteShaderFn;

    public static SingleHandleDelegate UnusedSingleHandleFn;

    public static BufferDataDelegate BufferDataFn;

    public static BufferSubDataDelegate BufferSubDataFn;

    public static VertexAttribPointerDelegate VertexAttribPointerFn;

    public static VertexAttribIPointerDelegate VertexAttribIPointerFn;

    public static CreateShaderDelegate CreateShaderFn;

    public static ShaderSourceDelegate ShaderSourceFn;

    public static GetObjectIvDelegate GetShaderIvFn;

    public static GetObjectIvDelegate GetProgramIvFn;

    public static InfoLogDelegate GetShaderInfoLogFn;

    public static InfoLogDelegate GetProgramInfoLogFn;

    public static CreateProgramDelegate CreateProgramFn;

    public static AttachDelegate AttachShaderFn;

    public static GetUniformLocationDelegate GetUniformLocationFn;

    public static UniformMatrixDelegate UniformMatrixFn;

    public static Uniform3fDelegate Uniform3fFn;

    public static Uniform4fDelegate Uniform4fFn;

    public static Uniform1iDelegate Uniform1iFn;

    public static TexBufferDelegate TexBufferFn;

    public static FramebufferRenderbufferDelegate FramebufferRenderbufferFn;

    public static RenderbufferStorageDelegate RenderbufferStorageFn;

    public static CreateBufferDelegate CreateBufferFn;

    public static ActiveTextureDelegate ActiveTextureFn;

    /// <summary>
    /// Exported directly by opengl32.dll; each acts on whichever context is current on the calling
    /// thread.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "glClear")]
    public static extern void Clear(uint mask);

    [DllImport("opengl32.dll", EntryPoint = "glClearColor")]
    public static extern void ClearColor(float red, float green, float blue, float alpha);

    [DllImport("opengl32.dll", EntryPoint = "glEnable")]
    public static extern void Enable(uint cap);

    [DllImport("opengl32.dll", EntryPoint = "glDisable")]
    public static extern void Disable(uint cap);

    [DllImport("opengl32.dll", EntryPoint = "glViewport")]
    public static extern void Viewport(int x, int y, int width, int height);

    [DllImport("opengl32.dll", EntryPoint = "glDepthFunc")]
    public static extern void DepthFunc(uint func);

    [DllImport("opengl32.dll", EntryPoint = "glDepthMask")]
    public static extern void DepthMask(bool flag);

    [DllImport("opengl32.dll", EntryPoint = "glBlendFunc")]
    public static extern void BlendFunc(uint sfactor, uint dfactor);

    [DllImport("opengl32.dll", EntryPoint = "glPolygonOffset")]
    public static extern void PolygonOffset(float factor, float units);

    [DllImport("opengl32.dll", EntryPoint = "glLineWidth")]
    public static extern void LineWidth(float width);

    [DllImport("opengl32.dll", EntryPoint = "glDrawElements")]
    public static extern void DrawElements(uint mode, int count, uint type, nint indices);

    [DllImport("opengl32.dll", EntryPoint = "glDrawArrays")]
    public static extern void DrawArrays(uint mode, int first, int count);

    /// <summary>
    /// The array must hold width × height × components elements; reading a 4×2 area as RGBA
    /// unsigned bytes needs 4 × 2 × 4 = 32 bytes.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "glReadPixels")]
    public static extern void ReadPixels(int x, int y, int width, int height, uint format, uint type, byte[] pixels);

    /// <summary>
    /// Same entry point with a float buffer, for formats read back with FloatType, such as depth
    /// values.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "glReadPixels")]
    public static extern void ReadPixels(int x, int y, int width, int height, uint format, uint type, float[] pixels);

    [DllImport("opengl32.dll", EntryPoint = "glGenTextures")]
    public static extern void GenTextures(int n, uint[] textures);

    [DllImport("opengl32.dll", EntryPoint = "glBindTexture")]
    public static extern void BindTexture(uint target, uint texture);

    [DllImport("opengl32.dll", EntryPoint = "glDeleteTextures")]
    public static extern void DeleteTextures(int n, uint[] textures);

    [DllImport("opengl32.dll", EntryPoint = "glTexImage2D")]
    public static extern void TexImage2D(uint target, int level, int internalformat, int width, int height, int border, uint format, uint type, byte[] pixels);

    [DllImport("opengl32.dll", EntryPoint = "glTexParameteri")]
    public static extern void TexParameteri(uint target, uint pname, int param);

    [DllImport("opengl32.dll", EntryPoint = "glGetError")]
    public static extern uint GetError();

    /// <summary>
    /// Returns a pointer to a driver-owned, null-terminated string, not a managed string; it is
    /// converted by the caller and never freed.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "glGetString")]
    public static extern nint GetString(uint name);

    /// <summary>
    /// Needs a device context whose pixel format has already been set with SetPixelFormat.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "wglCreateContext")]
    public static extern nint CreateContext(nint hdc);

    /// <summary>
    /// Binds the context to the calling thread; passing zero for hglrc releases the current
    /// context.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "wglMakeCurrent")]
    public static extern bool MakeCurrent(nint hdc, nint hglrc);

    [DllImport("opengl32.dll", EntryPoint = "wglDeleteContext")]
    public static extern bool DeleteContext(nint hglrc);

    /// <summary>
    /// Resolves names that opengl32.dll does not export, and only while a context is current.
    /// </summary>
    [DllImport("opengl32.dll", EntryPoint = "wglGetProcAddress")]
    public static extern nint GetProcAddress(string name);

    /// <summary>
    /// Returns the index of the closest available format, or zero on failure; that index is what
    /// SetPixelFormat takes.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "ChoosePixelFormat")]
    public static extern int ChoosePixelFormat(nint hdc, ref PixelFormatDescriptor pfd);

    /// <summary>
    /// A window's pixel format can be set only once.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "SetPixelFormat")]
    public static extern bool SetPixelFormat(nint hdc, int pixelFormat, ref PixelFormatDescriptor pfd);

    [DllImport("gdi32.dll", EntryPoint = "SwapBuffers")]
    public static extern bool SwapBuffers(nint hdc);

    /// <summary>
    /// A DC obtained here is handed back with ReleaseDC using the same window handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDC")]
    public static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    /// <summary>
    /// Resolves every runtime entry point into its field in one pass. Lookups continue after a
    /// failure, so every available function is still bound; the return value is the name of the
    /// first one that failed, or null when all resolved, and callers check it before using any
    /// delegate.
    /// </summary>
    public static string LoadFunctions()
    {
        // default leaves ErrorMessage null, which is exactly what the all-found case returns.
        ErrorHolder holder = default(ErrorHolder);
        GenBuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMV(), ref holder);
        GenVertexArraysFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMv(), ref holder);
        GenFramebuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMW(), ref holder);
        GenRenderbuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMw(), ref holder);
        DeleteBuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMX(), ref holder);
        DeleteVertexArraysFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMx(), ref holder);
        DeleteFramebuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMY(), ref holder);
        DeleteRenderbuffersFn = LoadFunction<GenNamesDelegate>(Resources.Strings.CMy(), ref holder);
        BindBufferFn = LoadFunction<BindDelegate>(Resources.Strings.CMZ(), ref holder);
        BindFramebufferFn = LoadFunction<BindDelegate>(Resources.Strings.CMz(), ref holder);
        BindRenderbufferFn = LoadFunction<BindDelegate>(Resources.Strings.CmA(), ref holder);
        BindVertexArrayFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.Cma(), ref holder);
        EnableVertexAttribArrayFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.CmB(), ref holder);
        CompileShaderFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.Cmb(), ref holder);
        LinkProgramFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.CmC(), ref holder);
        UseProgramFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.Cmc(), ref holder);
        DeleteShaderFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.CmD(), ref holder);
        UnusedSingleHandleFn = LoadFunction<SingleHandleDelegate>(Resources.Strings.Cmd(), ref holder);
        BufferDataFn = LoadFunction<BufferDataDelegate>(Resources.Strings.CmE(), ref holder);
        BufferSubDataFn = LoadFunction<BufferSubDataDelegate>(Resources.Strings.Cme(), ref holder);
        VertexAttribPointerFn = LoadFunction<VertexAttribPointerDelegate>(Resources.Strings.CmF(), ref holder);
        VertexAttribIPointerFn = LoadFunction<VertexAttribIPointerDelegate>(Resources.Strings.Cmf(), ref holder);
        CreateShaderFn = LoadFunction<CreateShaderDelegate>(Resources.Strings.CmG(), ref holder);
        ShaderSourceFn = LoadFunction<ShaderSourceDelegate>(Resources.Strings.Cmg(), ref holder);
        GetShaderIvFn = LoadFunction<GetObjectIvDelegate>(Resources.Strings.CmH(), ref holder);
        GetProgramIvFn = LoadFunction<GetObjectIvDelegate>(Resources.Strings.Cmh(), ref holder);
        GetShaderInfoLogFn = LoadFunction<InfoLogDelegate>(Resources.Strings.CmI(), ref holder);
        GetProgramInfoLogFn = LoadFunction<InfoLogDelegate>(Resources.Strings.Cmi(), ref holder);
        CreateProgramFn = LoadFunction<CreateProgramDelegate>(Resources.Strings.CmJ(), ref holder);
        AttachShaderFn = LoadFunction<AttachDelegate>(Resources.Strings.Cmj(), ref holder);
        GetUniformLocationFn = LoadFunction<GetUniformLocationDelegate>(Resources.Strings.CmK(), ref holder);
        UniformMatrixFn = LoadFunction<UniformMatrixDelegate>(Resources.Strings.Cmk(), ref holder);
        Uniform3fFn = LoadFunction<Uniform3fDelegate>(Resources.Strings.CmL(), ref holder);
        Uniform4fFn = LoadFunction<Uniform4fDelegate>(Resources.Strings.Cml(), ref holder);
        Uniform1iFn = LoadFunction<Uniform1iDelegate>(Resources.Strings.CmM(), ref holder);
        TexBufferFn = LoadFunction<TexBufferDelegate>(Resources.Strings.Cmm(), ref holder);
        FramebufferRenderbufferFn = LoadFunction<FramebufferRenderbufferDelegate>(Resources.Strings.CmN(), ref holder);
        RenderbufferStorageFn = LoadFunction<RenderbufferStorageDelegate>(Resources.Strings.Cmn(), ref holder);
        CreateBufferFn = LoadFunction<CreateBufferDelegate>(Resources.Strings.CmO(), ref holder);
        ActiveTextureFn = LoadFunction<ActiveTextureDelegate>(Resources.Strings.Cmo(), ref holder);
        return holder.ErrorMessage;
    }

    /// <summary>
    /// Looks up one entry point by name and wraps it as a delegate of type T, or returns null and
    /// records the name.
    /// </summary>
    private static T LoadFunction<T>(string name, ref ErrorHolder holder) where T : class
    {
        nint address = GetProcAddress(name);
        long addressValue = address.ToInt64();
        // Depending on the driver, wglGetProcAddress can report a missing function as 0, 1, 2, 3
        // or -1, so all five count as failure instead of only zero.
        if (addressValue == 0 || addressValue == 1 || addressValue == 2 || addressValue == 3 || addressValue == -1)
        {
            // Only the first failure is recorded; later failures keep the earlier name.
            if (holder.ErrorMessage == null)
            {
                holder.ErrorMessage = name;
            }

            return null;
        }

        // T must match the native signature, because the conversion cannot check argument types
        // and a mismatch only shows up when the delegate is invoked.
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    /// <summary>
    /// Asks the given generator for exactly one name and returns it; GenerateName(GenBuffersFn),
    /// for example, yields one new buffer handle.
    /// </summary>
    public static uint GenerateName(GenNamesDelegate generator)
    {
        uint[] names = new uint[1];
        generator(1, names);
        return names[0];
    }

    /// <summary>
    /// Compiles both stages, links them into a new program and returns its handle; a compile error
    /// in either shader is thrown from CompileShader before any program is created.
    /// </summary>
    public static uint CompileProgram(string vertexSource, string fragmentSource)
    {
        uint vertexShader = CompileShader(VertexShader, vertexSource);
        uint fragmentShader = CompileShader(FragmentShader, fragmentSource);
        uint program = CreateProgramFn();
        AttachShaderFn(program, vertexShader);
        AttachShaderFn(program, fragmentShader);
        LinkProgramFn(program);
        // Zero means the link failed.
        GetProgramIvFn(program, LinkStatus, out var status);
        // On link failure, up to 4096 characters of the program info log are appended to the text
        // from Resources.Strings.CmP() and thrown.
        if (status == 0)
        {
            StringBuilder log = new StringBuilder(4096);
            GetProgramInfoLogFn(program, log.Capacity, out var _, log);
            string message = Resources.Strings.CmP() + log.ToString();
            throw new Exception(message);
        }

        // Deleting right after a successful link is allowed because attached shaders are only
        // flagged for deletion and stay in the program until the program itself is deleted.
        DeleteShaderFn(vertexShader);
        DeleteShaderFn(fragmentShader);
        return program;
    }

    /// <summary>
    /// Creates a shader of the given stage, uploads the source as one string with an explicit
    /// length, compiles it and returns the handle. It throws with the info log on failure, and
    /// source must be non-null because its Length is read before the native call.
    /// </summary>
    internal static uint CompileShader(uint shaderType, string source)
    {
        uint shader = CreateShaderFn(shaderType);
        ShaderSourceFn(shader, 1, new string[1] { source }, new int[1] { source.Length });
        CompileShaderFn(shader);
        // Zero means compilation failed.
        GetShaderIvFn(shader, CompileStatus, out var status);
        if (status == 0)
        {
            StringBuilder log = new StringBuilder(4096);
            GetShaderInfoLogFn(shader, log.Capacity, out var _, log);
            // Same handling as for link failures, with the prefix taken from
            // Resources.Strings.Cmp().
            string message = Resources.Strings.Cmp() + log.ToString();
            throw new Exception(message);
        }

        return shader;
    }
}
