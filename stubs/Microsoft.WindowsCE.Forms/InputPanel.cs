// Stand-in for the Pocket PC's soft input panel (Microsoft.WindowsCE.Forms), a part of the device:
// FormMain only creates one.
namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel
	{
		public InputPanel()
		{
		}
	}
}
