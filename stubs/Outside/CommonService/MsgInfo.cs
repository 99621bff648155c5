// Stand-in for the maker's CommonService library: the message that a handler hands back with its answer.
namespace CommonService
{
    public class MsgInfo
    {
        public string code;
        public string msg;
    }

    public class ErrorMsg
    {
        public static MsgInfo E2001(string msg)
        {
            return new MsgInfo { code = "E2001", msg = msg };
        }

        public static MsgInfo E2001(string msg, string showMsg, string detail)
        {
            return E2001(msg + " " + showMsg + " " + detail);
        }
    }
}
