// Stand-in for Managed DirectX's Direct3D: a renderer that keeps what the program sets and draws nothing.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D {
  public enum DeviceType { Hardware }
  public enum CreateFlags { SoftwareVertexProcessing }
  public enum SwapEffect { Discard }
  public enum DepthFormat { D16 }
  public enum LightType { Directional }
  [Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
  public enum BlendOperation { Add }
  public enum Blend { Zero, BlendFactor }

  public class PresentParameters {
    public bool Windowed, EnableAutoDepthStencil;
    public SwapEffect SwapEffect;
    public DepthFormat AutoDepthStencilFormat;
  }
  public class Light {
    public LightType Type;
    public Vector3 Direction;
    public Color Ambient, Diffuse, Specular;
    public bool Enabled;
    /// <summary>
    /// Update does nothing here, whereas in Managed DirectX it sends the light's settings to the
    /// device.
    /// </summary>
    public void Update() { }
  }
  public class RenderStates {
    public bool Lighting, SpecularEnable, AlphaBlendEnable;
    public Color Ambient, BlendFactor;
    public BlendOperation BlendOperation;
    public Blend SourceBlend, DestinationBlend;
  }
  public class Transforms { public Matrix View, Projection, World; }
  public struct Material { public Color Diffuse, Ambient; }
  public class Texture { }

  public class Device {
    public readonly Light[] Lights = Enumerable.Range(0, 8).Select(i => new Light()).ToArray();
    public readonly RenderStates RenderState = new RenderStates();
    public readonly Transforms Transform = new Transforms();
    public Material Material;
    readonly Texture[] textures = new Texture[8];
    public event EventHandler DeviceReset;
    public Device(int adapter, DeviceType type, Control window, CreateFlags flags, params PresentParameters[] parameters) {
      window.Resize += (o, e) => DeviceReset?.Invoke(this, e); // a windowed device is reset with its window's size
    }
    public void Clear(ClearFlags flags, Color color, float z, int stencil) { }
    public void BeginScene() { }
    public void EndScene() { }
    public void Present() { }
    public void SetTexture(int stage, Texture texture) { textures[stage] = texture; }
  }
  public class Mesh {
    public static Mesh Box(Device device, float width, float height, float depth) => new Mesh();
    public static Mesh Sphere(Device device, float radius, int slices, int stacks) => new Mesh();
    public void DrawSubset(int subset) { }
  }
  public static class TextureLoader {
    public static Texture FromFile(Device device, string fileName) {
      // Only opens the file as a bitmap and returns an empty texture, whereas Direct3D's loader
      // builds a texture from the image.
      using (new Bitmap(fileName)) return new Texture();
    }
  }
}
