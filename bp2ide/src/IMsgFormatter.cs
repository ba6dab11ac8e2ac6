/*
 * Turns a message format string plus arguments into display text.
 */
namespace bp2ide {
	public interface IMsgFormatter
	{
		string MsgFormat(string fmtString, params object[] args);
	}
}
