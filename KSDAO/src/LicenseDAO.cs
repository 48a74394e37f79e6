/*
 * Loads and stores license records through two stored procedures on the DAO connection string.
 * GetLicenses opens a connection, runs dbo.getLicenses and maps each row into a KSLicense with the
 * base class readers, converting the one-letter level code to the LicenseLevels enum.
 * ValidateAndSaveLicense gates saving on KSLicenseValidator, whose logger the constructor sets up.
 * CreateUpdateLicense inserts or updates through dbo.createUpdateLicense and writes any new id
 * back into the passed license. Each public database method opens and closes its own connection.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;
using GarbeTec;
using KSLicenseUtility;

namespace KSDAO
{
    public class LicenseDAO : KSDAOBase
    {
        public LicenseDAO(IKSLogger logger) : base(logger)
        {
            // Labels this class's log entries, since the base class leaves _className null.
            _className = "LicenseDAO";
            KSLicenseValidator.SetupLogger(logger);
        }

        public List<KSLicense> GetLicenses()
        {
            const string methodName = "GetLicenses";
            _logger.EntryMessage(_className, methodName);

            List<KSLicense> licenses = new List<KSLicense>();

            SqlDataReader dataReader = null;
            SqlConnection conn = null;

            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                // Reader errors inside the loop do not throw: missing ints become -1 and dates
                // become DateTime.MinValue.
                dataReader = KSSQLHelper.GetSqlCommand("dbo.getLicenses", conn).ExecuteReader();

                // With no rows the using block is skipped and an empty list is returned; the
                // finally below still closes the reader and disposes the connection.
                if (dataReader.HasRows)
                {
                    using (dataReader)
                    {
                        while (dataReader.Read())
                        {
                            KSLicense license = new KSLicense();

                            license.Id = readInt(dataReader, "LicID");
                            license.Code = readString(dataReader, "LicCode");
                            license.Owner = readString(dataReader, "LicOwner");
                            license.LicenseType = readString(dataReader, "LicType");
                            license.ExpirationDate = readDateTime(dataReader, "ExpirationDate");
                            license.MaxUsers = readInt(dataReader, "MaxUsers");
                            license.NumConnections = readInt(dataReader, "NumConnections");
                            license.AppVersion = readString(dataReader, "KSVersion");
                            license.ApplicationID = readInt(dataReader, "ApplicationID");
                            license.Server = readString(dataReader, "Server");

                            // "M" and "A" are the only codes mapped; any other value leaves
                            // LicenseLevel as KSLicense initialises it.
                            switch (readString(dataReader, "LicLevel"))
                            {
                                case "M":
                                    license.LicenseLevel = KSLicense.LicenseLevels.MasterServer;
                                    break;
                                case "A":
                                    license.LicenseLevel = KSLicense.LicenseLevels.Application;
                                    break;
                            }

                            licenses.Add(license);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged and passed on to the caller, unlike CreateUpdateLicense, which
                // keeps them inside.
                _logger.Error(_className, methodName, ex);
                throw ex;
            }
            finally
            {
                if (dataReader != null)
                    dataReader.Close();

                KSSQLHelper.CloseSQLConnection(conn);
                _logger.ExitMessage(_className, methodName);
            }

            return licenses;
        }

        /// <summary>
        /// Returns true as soon as validation passes; database errors during the save are logged
        /// inside CreateUpdateLicense and do not change the result.
        /// </summary>
        public bool ValidateAndSaveLicense(int userId, KSLicense license)
        {
            bool result = false;
            if (KSLicenseValidator.IsValidLicense(license))
            {
                CreateUpdateLicense(license);
                result = true;
            }
            return result;
        }

        public int CreateUpdateLicense(KSLicense license)
        {
            const string methodName = "CreateUpdateLicense";
            _logger.EntryMessage(_className, methodName);
            SqlConnection conn = null;

            try
            {
                if (license == null)
                    throw new System.Exception("License is null in CreateUpdateLicense");

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.createUpdateLicense", conn);

                // An Id below 1 marks the license as new: Id 0 is sent as @id -1 with @isNew set,
                // while Id 7 is sent as an update of row 7.
                license.IsNew = license.Id < 1;
                cmd.Parameters.Add(new SqlParameter("@isNew", SqlDbType.Bit)).Value = license.IsNew;

                if (license.IsNew)
                    license.Id = -1;

                cmd.Parameters.Add(new SqlParameter("@user", SqlDbType.NVarChar)).Value = license.ModifiedBy;
                cmd.Parameters.Add(new SqlParameter("@id", SqlDbType.Int)).Value = license.Id;
                // Owner and server are uppercased before storing; a null Owner or Server throws
                // here and is caught below.
                cmd.Parameters.Add(new SqlParameter("@owner", SqlDbType.NVarChar)).Value = license.Owner.ToUpper();
                cmd.Parameters.Add(new SqlParameter("@version", SqlDbType.NVarChar)).Value = license.AppVersion;
                cmd.Parameters.Add(new SqlParameter("@expirationDate", SqlDbType.DateTime)).Value = license.ExpirationDate;
                cmd.Parameters.Add(new SqlParameter("@licenseCode", SqlDbType.NVarChar)).Value = license.Code;
                cmd.Parameters.Add(new SqlParameter("@licenseType", SqlDbType.NVarChar)).Value = license.LicenseType;
                cmd.Parameters.Add(new SqlParameter("@serverName", SqlDbType.NVarChar)).Value = license.Server.ToUpper();
                cmd.Parameters.Add(new SqlParameter("@numConnection", SqlDbType.Int)).Value = license.NumConnections;
                cmd.Parameters.Add(new SqlParameter("@maxUsers", SqlDbType.Int)).Value = license.MaxUsers;
                cmd.Parameters.Add(new SqlParameter("@level", SqlDbType.Char)).Value = license.LicenseLevel;

                // The first column of the first result row is cast to int and becomes the Id of a
                // new license. If the call or the cast fails, the error is logged and a new
                // license keeps Id -1.
                int nID = (int)cmd.ExecuteScalar();
                if (license.IsNew)
                    license.Id = nID;
            }
            catch (System.Exception ex)
            {
                _logger.Error(_className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
            }

            // Exit is logged after the finally, and the method returns license.Id whether or not
            // the save succeeded.
            _logger.ExitMessage(_className, methodName);
            return license.Id;
        }
    }
}
