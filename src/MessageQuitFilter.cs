/*
 * Turns a WM_CLOSE seen by the message loop into Application.Exit and stops that message from
 * being dispatched.
 */
using System.Windows.Forms;

class MessageQuitFilter : IMessageFilter {
	private const int WM_CLOSE = 0x0010;

	public virtual bool PreFilterMessage(ref Message m) {
		if (m.Msg == WM_CLOSE) {
			Application.Exit();
			return true;
		}
		return false;
	}
}
