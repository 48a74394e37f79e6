/*
 * Integration tests drive three DAOs against the product database and check what comes back. They
 * cover a holiday's full create, list, update and delete cycle, a stored procedure's failure
 * reaching the caller as SqlException, and the connection list assembling each connection's
 * properties and credentials. The connection tests seed rows with parameterized SQL on their own
 * KS_Object connection and close it before reading back through ConnectionDAO. Each test marks its
 * rows with an eight-character GUID suffix, so runs can share one database without clearing it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using GarbeTec;
using KSDAO;
using MitaVel;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The DAOs against the product database: SqlClient -> the SQL Server stand-in -> PostgreSQL
    /// (started by scripts/db-start.sh, which test.sh runs first).
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Drives one holiday through every DAO call in turn, checking after each write that the
        /// list returns exactly what was stored.
        /// </summary>
        [Fact]
        public void Holidays_AreAddedListedUpdatedAndDeleted()
        {
            var dao = new HolidayDAO(null);
            // The suffix tells this run's holiday apart from rows other runs left behind; the
            // lookups below still go by the id the insert returns.
            string name = "Test holiday " + Guid.NewGuid().ToString("N").Substring(0, 8);
            var day = new DateTime(2031, 12, 24);

            // CreateHolidayData returns the new row's key, so a positive value is the only sign
            // here that the insert happened.
            int id = dao.CreateHolidayData(new Holiday { Description = name, DayOff_D = day, Perpetual = true, Active = true, Notes = null, CreatedBy = "tester" });
            Assert.True(id > 0);

            Holiday read = dao.GetHolidaysData().Single(h => h.Id == id);
            Assert.Equal(name, read.Description);
            Assert.Equal(day, read.DayOff_D);
            Assert.True(read.Perpetual);
            Assert.True(read.Active);
            // Notes was saved as null but is read back as an empty string.
            Assert.Equal("", read.Notes);
            Assert.Equal("tester", read.CreatedBy);
            Assert.Equal(read.CreateDate, read.ModifiedDate); // never changed yet

            read.Description = name + " moved";
            read.DayOff_D = day.AddDays(1);
            read.Active = false;
            read.Notes = "moved";
            read.ModifiedBy = "editor";
            // UpdateHolidayData answers with the id of the row it changed. Perpetual is left
            // untouched so the read-back can show that a field not edited keeps its value.
            Assert.Equal(id, dao.UpdateHolidayData(read));

            Holiday changed = dao.GetHolidaysData().Single(h => h.Id == id);
            Assert.Equal(name + " moved", changed.Description);
            Assert.Equal(day.AddDays(1), changed.DayOff_D);
            Assert.False(changed.Active);
            Assert.True(changed.Perpetual);
            Assert.Equal("moved", changed.Notes);
            Assert.Equal("editor", changed.ModifiedBy);

            // Delete reports the rows it removed: 1 the first time and 0 on a repeat, so deleting
            // an id that is already gone is not an error.
            Assert.Equal(1, dao.DeleteHolidayData(id));
            Assert.DoesNotContain(dao.GetHolidaysData(), h => h.Id == id);
            Assert.Equal(0, dao.DeleteHolidayData(id));
        }

        /// <summary>
        /// Makes the procedure fail inside the database, then uses a second DAO to show the pooled
        /// connection is still usable afterwards.
        /// </summary>
        [Fact]
        public void ProcedureError_ReachesTheCallerAsSqlException()
        {
            // A setting without a code: the procedure's insert breaks the table's NOT NULL rule,
            // and ModuleDAO rethrows what SqlClient raised.
            var dao = new ModuleDAO(null);
            // Name null is what leaves the setting without a code. Assert.Throws demands exactly
            // SqlException, so a wrapper or subclass would fail the test.
            var ex = Assert.Throws<SqlException>(() => dao.UpdateSetting(new Status { Name = null, Current = "x", ModifiedBy = "tester" }));
            Assert.Contains("code", ex.Message);

            // The connection it used went back to the pool and still works.
            Assert.Equal("2018.10.0", new UtilityDAO(null).GetKSVersion().CodeValue);
        }

        /// <summary>
        /// Seeds one connection with three property rows through raw SQL. It checks that
        /// GetAllConnectionDetails maps Server and Database from those rows, keeps all three
        /// properties and returns the user names in a form AESCryption can decrypt.
        /// </summary>
        [Fact]
        public void ConnectionList_ReadsEachConnectionsPropertiesOnTheSameConnection()
        {
            string name = "Test connection " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // No transaction is opened, so each insert commits on its own, and the block closes
            // this connection before the DAO queries on its own.
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                // RETURNING id makes ExecuteScalar yield the new key, which the cast below reads
                // as an int.
                var insert = new SqlCommand(
                    "INSERT INTO dbo.[connection] (description, epak_id, type, dsnless, odbctype, command_timeout, apiusername, apipassword, conn_string_override) " +
                    "VALUES (@description, 0, 1, 1, 'SQLServer', 30, @apiuser, @apipassword, @no) RETURNING id", con);
                insert.Parameters.Add("@description", SqlDbType.NVarChar).Value = name;
                insert.Parameters.Add("@apiuser", SqlDbType.NVarChar).Value = KSCrypt.EncryptUser("api");
                insert.Parameters.Add("@apipassword", SqlDbType.NVarChar).Value = KSCrypt.EncryptPassword("secret");
                // conn_string_override is false here, so the details come from the property rows;
                // the next test sets it and supplies conn_string_data instead.
                insert.Parameters.Add("@no", SqlDbType.Bit).Value = false;
                int id = (int)insert.ExecuteScalar();
                var properties = new SqlCommand(
                    "INSERT INTO [connection_properties] (connection_id, name, value, encrypted) VALUES " +
                    "(@id, 'Server', 'db.example', @no), (@id, 'Database', 'sales', @no), (@id, 'User', @user, @yes)", con);
                properties.Parameters.Add("@id", SqlDbType.Int).Value = id;
                properties.Parameters.Add("@user", SqlDbType.NVarChar).Value = KSCrypt.EncryptUser("reader");
                properties.Parameters.Add("@no", SqlDbType.Bit).Value = false;
                properties.Parameters.Add("@yes", SqlDbType.Bit).Value = true;
                // One statement with a three-row VALUES list, so ExecuteNonQuery counts all three
                // inserts.
                Assert.Equal(3, properties.ExecuteNonQuery());
            }

            // The cast to the logger interface fixes which constructor receives the null argument.
            ClientConnection read = new ConnectionDAO((KSContracts.IKSLogger)null).GetAllConnectionDetails().Single(c => c.Text == name);
            Assert.Equal("db.example", read.Server);
            Assert.Equal("sales", read.Database);
            Assert.Equal(3, read.Properties.Count);
            // Username comes back still encrypted. Decrypting it must give the value KSCrypt
            // encrypted at insert, so the two helpers have to agree on the scheme.
            Assert.Equal("reader", AESCryption.DecryptStringAES(read.Username));
            Assert.Equal("api", AESCryption.DecryptStringAES(read.ApiUsername));
        }

        /// <summary>
        /// Stores the whole connection string encrypted in conn_string_data with the override flag
        /// set. It then checks that the parsed string keeps a password that itself contains an
        /// equals sign.
        /// </summary>
        [Fact]
        public void ConnectionList_ReadsATypedConnectionStringWhosePasswordHoldsAnEqualsSign()
        {
            string name = "Typed connection " + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var con = new SqlConnection(KSSQLHelper.GetConnectionStringByName("KS_Object")))
            {
                con.Open();
                var insert = new SqlCommand(
                    "INSERT INTO dbo.[connection] (description, epak_id, type, dsnless, odbctype, command_timeout, conn_string_override, conn_string_data) " +
                    "VALUES (@description, 0, 1, 1, 'SQLServer', 30, @yes, @data)", con);
                insert.Parameters.Add("@description", SqlDbType.NVarChar).Value = name;
                insert.Parameters.Add("@yes", SqlDbType.Bit).Value = true;
                // Splitting Password=pa=ss at its first '=' gives key Password and value pa=ss;
                // splitting at every '=' would lose the trailing ss.
                insert.Parameters.Add("@data", SqlDbType.NVarChar).Value = KSCrypt.EncryptPassword("Server=db.example;Database=sales;User Id=reader;Password=pa=ss");
                Assert.Equal(1, insert.ExecuteNonQuery());
            }

            ClientConnection read = new ConnectionDAO((KSContracts.IKSLogger)null).GetAllConnectionDetails().Single(c => c.Text == name);
            Assert.Equal("sales", read.Database);
            // The password is handed back encrypted again, so it is decrypted before the
            // comparison.
            Assert.Equal("pa=ss", AESCryption.DecryptStringAES(read.Password));
        }
    }
}
