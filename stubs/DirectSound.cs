// Stand-in for Managed DirectX's DirectSound: a sound device that reads its buffers and plays nothing.
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.DirectSound {
  public enum CooperativeLevel { Priority }
  public enum BufferPlayFlags { Default }
  public class Device {
    public void SetCooperativeLevel(Control owner, CooperativeLevel level) { }
  }
  public class SecondaryBuffer {
    readonly byte[] data;
    public SecondaryBuffer(string fileName, Device device) { data = File.ReadAllBytes(fileName); }
    public void SetCurrentPosition(int position) { }
    public void Play(int priority, BufferPlayFlags flags) { }
  }
}
