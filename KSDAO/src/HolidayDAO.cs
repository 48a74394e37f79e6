/*
 * Reads and maintains holiday rows through the stored procedures dbo.getHolidays,
 * dbo.createHoliday, dbo.updateHoliday and dbo.deleteHoliday. All of them use the inherited
 * _connectionString, which no method here sets. Each method logs entry and exit and closes its
 * connection in a finally block. The read method logs and rethrows errors, while create, update
 * and delete log them and return -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using KSContracts;
using MitaVel;

namespace KSDAO
{
    public class HolidayDAO : KSDAOBase
    {
        #region Constructors
        public HolidayDAO(IKSLogger logger) : base(logger)
        {
            this._className = "HolidayDAO";
        }
        #endregion

        #region Methods specific to this class
        /// <summary>
        /// Get all items from the Holidays table
        /// </summary>
        public List<Holiday> GetHolidaysData()
        {
            string methodName = "GetHolidaysData";
            this._logger.EntryMessage(this._className, methodName);
            List<Holiday> lstHolidays = new List<Holiday>();

            SqlDataReader dr = null;
            SqlConnection conn = null;
            try
            {
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                dr = KSSQLHelper.GetSqlCommand("dbo.getHolidays", conn).ExecuteReader();
                // With no rows the reader is never wrapped in using, but the finally block still
                // closes it and an empty list is returned.
                if (dr.HasRows)
                {
                    using (dr)
                    {
                        while (dr.Read())
                        {
                            Holiday holiday = new Holiday();
                            holiday.Id = base.readInt(dr, "id", -1);
                            holiday.Description = base.readString(dr, "DESCRIPTION", "");
                            holiday.DayOff_D = base.readDateTime(dr, "DAYOFF_D");
                            holiday.Perpetual = base.readBoolean(dr, "PERPETUAL");
                            holiday.Active = base.readBoolean(dr, "ACTIVE");
                            holiday.Notes = base.readString(dr, "NOTES", "");
                            //Store History data in the item
                            holiday.CreatedBy = base.readString(dr, "created_user", "");
                            holiday.CreateDate = base.readDateTime(dr, "created_dt");
                            holiday.ModifiedBy = base.readString(dr, "changed_user", "");
                            holiday.ModifiedDate = base.readDateTime(dr, "changed_dt");
                            // A changed_dt that reads as DateTime.MinValue counts as never
                            // modified, so ModifiedDate falls back to CreateDate. A holiday that
                            // was never edited therefore shows its creation time as its modified
                            // time.
                            holiday.ModifiedDate = holiday.ModifiedDate.Equals(DateTime.MinValue) ? holiday.CreateDate : holiday.ModifiedDate;

                            lstHolidays.Add(holiday);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
                // Unlike the other methods in this class, the error is rethrown after logging, so
                // callers see read failures instead of getting an empty list.
                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                }
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }
            return lstHolidays;
        }

        public int DeleteHolidayData(int holidayId)
        {
            string methodName = "DeleteHolidayData";
            this._logger.EntryMessage(this._className, methodName);
            // Stays -1 if the delete throws; otherwise it holds whatever count ExecuteNonQuery
            // reports.
            int result = -1;

            
            SqlConnection conn = null;
            try
            {                
                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.deleteHoliday", conn);
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = holidayId;
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return result;
        }

        public int CreateHolidayData(Holiday holiday)
        {
            string methodName = "CreateHolidayData";
            this._logger.EntryMessage(this._className, methodName);
            int result = -1;

            SqlConnection conn = null;
            try
            {
                // Only Notes is replaced with an empty string when null; Description and CreatedBy
                // are passed as they are.
                string desc = (holiday.Notes != null) ? holiday.Notes : "";

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.createHoliday", conn);
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = holiday.Description;
                cmd.Parameters.Add("@dayOffD", SqlDbType.DateTime).Value = holiday.DayOff_D;
                cmd.Parameters.Add("@perpetual", SqlDbType.Bit).Value = holiday.Perpetual;
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = holiday.Active;
                cmd.Parameters.Add("@notes", SqlDbType.NVarChar).Value = desc;
                cmd.Parameters.Add("@createdBy", SqlDbType.NVarChar).Value = holiday.CreatedBy;
                // Convert.ToInt32 turns a null scalar into 0, and an exception leaves result at
                // -1.
                result = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return result;
        }

        public int UpdateHolidayData(Holiday holiday)
        {            
            string methodName = "UpdateHolidayData";
            this._logger.EntryMessage(this._className, methodName);
            int result = -1;
            
            SqlConnection conn = null;
            try
            {
                // Notes gets the same null-to-empty rule as in CreateHolidayData.
                string desc = (holiday.Notes != null) ? holiday.Notes : "";

                conn = KSSQLHelper.GetSqlConnection(_connectionString);
                SqlCommand cmd = KSSQLHelper.GetSqlCommand("dbo.updateHoliday", conn);
                // The holiday's Id selects the row to update, and ModifiedBy is recorded as the
                // changing user rather than CreatedBy.
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = holiday.Id;
                cmd.Parameters.Add("@description", SqlDbType.NVarChar).Value = holiday.Description;
                cmd.Parameters.Add("@dayOffD", SqlDbType.DateTime).Value = holiday.DayOff_D;
                cmd.Parameters.Add("@perpetual", SqlDbType.Bit).Value = holiday.Perpetual;
                cmd.Parameters.Add("@active", SqlDbType.Bit).Value = holiday.Active;
                cmd.Parameters.Add("@notes", SqlDbType.NVarChar).Value = desc;
                cmd.Parameters.Add("@changedBy", SqlDbType.NVarChar).Value = holiday.ModifiedBy;
                // As in CreateHolidayData, a null scalar gives 0 and a failure leaves result at
                // -1.
                result = Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                this._logger.Error(this._className, methodName, ex);
            }
            finally
            {
                KSSQLHelper.CloseSQLConnection(conn);
                this._logger.ExitMessage(this._className, methodName);
            }

            return result;
        }
        #endregion

    }
}
