// Stand-in for the maker's MiscLib library (not served by any registry): only what UpdateLib calls.
using System.Drawing;

namespace MiscLib.FileLogs {
    public enum FileLog_Levels {
        LL_ERROR,
        LL_WARNING,
        LL_INFORM
    }

    public delegate void Delegate_FLog_ColorLog(Color color, string text);
}
