// Stand-in for WPF's PresentationFramework under Mono, which has no WPF: only System.Windows.Window
// with the members TaskWindow calls on its pet window, doing nothing. It lets Mono load TaskWindow,
// whose field petWindow is a WPF window; the pet itself (PetWindow) needs real WPF on Windows.
namespace System.Windows {
  public class Window {
    public double Left { get; set; }
    public double Top { get; set; }
    public void Show() { }
    public void Close() { }
  }
}
