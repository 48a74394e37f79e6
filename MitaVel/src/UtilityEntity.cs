/*
 * Joins a list of strings with a separator character placed only between items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;

namespace MitaVel
{
    internal class UtilityEntity
    {
        #region Methods

        public static string TransformParametersToString(List<string> parameters, char separator)
        {
            var result = new StringBuilder();
            var count = parameters.Count;

            foreach (var p in parameters)
            {
                result.Append(p);
                // count is the number of items left including p, so the last item gets no
                // separator: [a, b, c] with ',' gives "a,b,c", and an empty list gives an empty
                // string.
                if (count > 1) result.Append(separator);
                count--;
            }

            return result.ToString();
        }
        #endregion
    }
}
