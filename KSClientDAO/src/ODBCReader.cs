/*
 * Lists the ODBC data sources known to the operating system by calling SQLDataSources through
 * ODBCWrapper. It starts with the system sources and fetches the next one until the call stops
 * returning 0. Each source becomes a KSEntity with a running Id, and a final "None" entry is
 * appended.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MitaVel;

namespace KSClientDAO
{
	public static class  OdbcReader
	{
		private const short SqlFetchFirstSystem = 32;
		private const short SqlFetchNext = 1;

		/// <summary>
		/// Method to locate all the ODBC sources available on OS
		/// </summary>
		/// <returns>List of collections containing the name of the sources</returns>
		public static List<KSEntity> GetListODBCsources(bool withDriverName)
		{
			try
			{
				int henv = 0;
				var dataSources = new List<KSEntity>();

				// If the environment cannot be allocated, an empty list is returned, without the
				// "None" entry.
				if (ODBCWrapper.SQLAllocEnv(ref henv) != -1)
				{
					int ret;
					StringBuilder svr = new StringBuilder(1024);
					StringBuilder drv = new StringBuilder(1024);
					int svrlen = 0;
					int drvlen = 0;
					int i = 0;
					ret = ODBCWrapper.SQLDataSources(henv, SqlFetchFirstSystem, svr, svr.Capacity, ref svrlen, drv, drv.Capacity, ref drvlen);
					while (ret == 0)
					{
						var dataSource = new KSEntity { Id = i };
						if (withDriverName)
						{
							dataSource.Text = svr + ";" + drv;
						}
						else
						{
							dataSource.Text = svr.ToString();
						}
						ret = ODBCWrapper.SQLDataSources(henv, SqlFetchNext, svr, svr.Capacity, ref svrlen, drv, drv.Capacity, ref drvlen);
						dataSources.Add(dataSource);
						i++;
					}

					var defaultSource = new KSEntity { Id = i, Text = "None" };
					dataSources.Add(defaultSource);
				}

				return dataSources;

			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}
}
