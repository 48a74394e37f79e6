/*
 * Forwards Activate, Quit and Title from scripts to the Engine that created it, and reports where
 * its own assembly was loaded from.
 */
using System.Windows.Forms;

namespace wwdcon
{
  public class Ide
  {
    private Engine engine_;

    internal Ide(Engine engine)
    {
      this.engine_ = engine;
    }

    public void Activate()
    {
      engine_.Activate();
    }

    public void Quit()
    {
      engine_.Quit();
    }

    public string ExePath
    {
      // CodeBase is the assembly location in URL form.
      get { return GetType().Assembly.CodeBase; }
    }

    public string Title
    {
      get { return engine_.Title; }
    }
  }
}
