using System.Collections.Generic;
using System.Data;

namespace KSContracts
{
    /// <summary>
    /// State of one event run as parts outside TorroTec see it (implemented by
    /// TorroTec.EventExecutionContext); the members its callers use through this interface.
    /// </summary>
    public interface IEventExecutionContext
    {
        DataSet ResponseDataset { get; set; }

        List<string> SQLQueries { get; }

        int ResultDataSetEndIndex { get; }

        string TranslateColumnToken(string columnToken, int index, bool isHTMLformat = false);
    }
}
