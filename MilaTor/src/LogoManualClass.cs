/*
 * Reverses a posted warehouse transfer. It reads the stock slip reference stored on the transfer
 * row and refuses when no slip is recorded, or when a serial/lot row on another slip consumes one
 * of the slip's stock lines. Otherwise it deletes the slip's serial/lot rows, stock lines and
 * header and marks the transfer as reverted, all inside one server-side transaction. The outcome
 * goes back twice: as the return value "ok" or "error", and through the ErrorString and
 * ReceivedData members, where ReceivedData holds a compressed message. QuoteSqlName brackets every
 * database and table name built into the SQL text, while row values go through parameters.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Data;
using System.Data.SqlClient;

namespace MilaTor
{
    public partial class LogoManualClass : IDisposable
    {
        /// <summary>
        /// Splits arg2 on the '&lt;#&gt;' separator and reads fields 1 to 4 and 6 to 9 by position.
        /// A string with fewer than ten fields throws IndexOutOfRangeException here, outside any
        /// try block, before a connection is made. Field 2 names the database of the transfer
        /// table, field 7 the database of the slip tables, and field 9 the prefix of those tables.
        /// </summary>
        public string Logomanualfisgerial(string arg2, string id)
        {
            string returnvalue;
            string server = arg2.Split(new string[] {"<#>"}, StringSplitOptions.None)[1];
            string initalcatalog = arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[2];
            string username = arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[3];
            string password = arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[4];
            string bodyselectedStr = arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[6];
            string firmstr = arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[7];
            string ficheBodyStr= arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[8];
            string linesBodyStr= arg2.Split(new string[] { "<#>" }, StringSplitOptions.None)[9];
            // Database and table names cannot be parameters, so each part is bracket-quoted and
            // joined with '..', which uses the default schema. For example, field 7 "F" and field
            // 9 "P" give [F]..[P_STLINE].
            string depoTransTable = QuoteSqlName(initalcatalog) + "..DEPOTRANSFIS";
            string stLineTable = QuoteSqlName(firmstr) + ".." + QuoteSqlName(linesBodyStr + "_STLINE");
            string slTransTable = QuoteSqlName(firmstr) + ".." + QuoteSqlName(linesBodyStr + "_SLTRANS");
            string stFicheTable = QuoteSqlName(firmstr) + ".." + QuoteSqlName(linesBodyStr + "_STFICHE");
            // The two commands share the one connection. sqlcommand runs the date setting and the
            // final transfer update, and command runs every other statement.
            SqlCommand command = new SqlCommand();
            // Disposed on every return, so the connection goes back to the pool.
            using SqlConnection cnn = new SqlConnection();
            SqlCommand sqlcommand = new SqlCommand();
            try
            {
                // Only the server and the SQL login go into the connection string, and no catalog
                // is set, which is why every table name carries its database.
                cnn.ConnectionString = new SqlConnectionStringBuilder { DataSource = server, UserID = username, Password = password }.ConnectionString;
                cnn.Open();
                if (cnn.State == ConnectionState.Open)
                {
                    sqlcommand.Connection = cnn;
                    // Makes the server read date strings as day-month-year for this session, and
                    // the setting holds for the later statements on the same connection.
                    sqlcommand.CommandText = "Set DateFormat dmy";
                    sqlcommand.ExecuteNonQuery();
                }
                else
                {
                    // Any state other than Open after Open() stops here with a connection error,
                    // before any query runs.
                    this.ErrorString = "error";
                    this.ReceivedData = CompressModule.CompressString("Sql Connection Error");
                    returnvalue = "error";
                    return returnvalue;
                }
            }
            catch (Exception ex)
            {
                // Reached when Open or the date setting throws. Err().Description is the message
                // of ex, registered just above, and the failure is logged with tag 100.
                ProjectData.SetProjectError(ex);
                this.ErrorString = "error";
                this.ReceivedData = CompressModule.CompressString(Information.Err().Description);
                ObjectModule.Log_SqlControl("Logomanualfisgerial 100->" + Information.Err().Description);
                returnvalue = "error";
                ProjectData.ClearProjectError();
                return returnvalue;
            }
            // One reader variable is reused, and each reader is closed before the next statement
            // because the connection serves one open reader at a time.
            SqlDataReader dr;
            string ficheNostr = "";
            command.Connection = cnn;
            // If several rows share the ID, the last LFREF read wins. No row, or an empty LFREF,
            // means the slip was never posted, and LFREF '0' that it was already reversed, so
            // nothing is touched.
            command.CommandText = "Select LFREF FROM " + depoTransTable + " WHERE ID=@id";
            command.Parameters.Clear();
            command.Parameters.AddWithValue("@id", id ?? "");

            dr = command.ExecuteReader();
            while (dr.Read())
                ficheNostr = dr["LFREF"].ToString();
            dr.Close();
            if (string.Compare(ficheNostr, "", false) == 0 || string.Compare(ficheNostr, "0", false) == 0)
            {
                this.ErrorString = "error";
                this.ReceivedData = CompressModule.CompressString("Fis Referans Yok");
                ObjectModule.Log_SqlControl("Logomanualfisgerial 101->Fis Referans Yok");
                returnvalue = "error";
            }
            else
            {
                // The stock line references are gathered first so that the reader is closed before
                // the per-line checks run their own queries.
                List<string> stLineRefs = new List<string>();
                command.Connection = cnn;
                command.CommandText = "SELECT LOGICALREF FROM " + stLineTable + " WHERE STFICHEREF=@ficheNo";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@ficheNo", ficheNostr);

                dr = command.ExecuteReader();
                while (dr.Read())
                    stLineRefs.Add(Conversions.ToString(dr["LOGICALREF"]));
                dr.Close();
                bool movedOn = false;
                // A serial/lot row from another slip that points at one of this slip's stock lines
                // through INTRANSREF means the stock has moved on. Any single hit blocks the whole
                // reversal.
                for (int i = 0; i < stLineRefs.Count; i++)
                {
                    command.Connection = cnn;
                    command.CommandText = "SELECT * FROM " + slTransTable + " WHERE STFICHEREF<>@ficheNo AND INTRANSREF=@ref";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@ficheNo", ficheNostr);
                    command.Parameters.AddWithValue("@ref", stLineRefs[i]);

                    // movedOn is only ever set to true, so the loop still runs every check after a
                    // hit, and the result is the same whichever line matched.
                    dr = command.ExecuteReader();
                    while (dr.Read())
                        movedOn = true;
                    dr.Close();
                }

                if (movedOn)
                {
                    this.ErrorString = "error";
                    this.ReceivedData = CompressModule.CompressString("Fişte Seri/Lot'u Haraket Görmüş Satırlar Var. Fiş Çıkarılmayacaktır.");
                    ObjectModule.Log_SqlControl("Fişte Seri/Lot'u Haraket Görmüş Satırlar Var. Fiş Çıkarılmayacaktır.");
                    returnvalue = "error";
                }
                else
                {
                    try
                    {
                        command.Connection = cnn;
                        // The transaction is opened by SQL text on the connection rather than
                        // through SqlTransaction. Later commands therefore need no Transaction
                        // property and join it simply by using the same connection, until the
                        // COMMIT or ROLLBACK text ends it.
                        command.CommandText = "SET TRANSACTION ISOLATION LEVEL READ COMMITTED BEGIN TRANSACTION";
                        command.Parameters.Clear();

                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Failing to open the transaction returns before any row is changed. It is
                        // logged under tag 101, the same tag as the other failures of this method.
                        ProjectData.SetProjectError(ex);
                        this.ErrorString = "error";
                        this.ReceivedData = CompressModule.CompressString(Information.Err().Description);
                        ObjectModule.Log_SqlControl("Logomanualfisgerial 101->" + Information.Err().Description);
                        returnvalue = "error";
                        ProjectData.ClearProjectError();
                        return returnvalue;
                    }

                    // Logo stratejisi iki aşamalı : seri lot satırlarını, stok satırlarını, stok fişini sil...
                    // ...depo transfer fişi tablosunda transfer fiş no ve onay durumunu güncelle
                    try
                    {
                        // References are read in full and the reader is closed before the rows are
                        // deleted one by one by LOGICALREF, because a DELETE cannot run while a
                        // reader is open on this connection.
                        List<string> slTransRefsToDelete = new List<string>();
                        command.Connection = cnn;
                        command.CommandText = "SELECT LOGICALREF FROM " + slTransTable + " WHERE STFICHEREF=@ficheNo";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ficheNo", ficheNostr);

                        dr = command.ExecuteReader();
                        while (dr.Read())
                            slTransRefsToDelete.Add(Conversions.ToString(dr["LOGICALREF"]));
                        dr.Close();
                        for (int i = 0; i < slTransRefsToDelete.Count; i++)
                        {
                            command.Connection = cnn;
                            command.CommandText = "DELETE FROM " + slTransTable + " WHERE LOGICALREF=@ref";
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@ref", slTransRefsToDelete[i]);

                            command.ExecuteNonQuery();
                        }
                        // The stock lines are listed again inside the transaction instead of
                        // reusing stLineRefs, so the delete works from the rows as they stand
                        // after the transaction began.
                        List<string> stLineRefsToDelete = new List<string>();
                        command.Connection = cnn;
                        command.CommandText = "SELECT LOGICALREF FROM " + stLineTable + " WHERE STFICHEREF=@ficheNo";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ficheNo", ficheNostr);

                        dr = command.ExecuteReader();
                        while (dr.Read())
                            stLineRefsToDelete.Add(Conversions.ToString(dr["LOGICALREF"]));
                        dr.Close();
                        for (int i = 0; i < stLineRefsToDelete.Count; i++)
                        {
                            command.Connection = cnn;
                            command.CommandText = "DELETE FROM " + stLineTable + " WHERE LOGICALREF=@ref";
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@ref", stLineRefsToDelete[i]);

                            command.ExecuteNonQuery();
                        }
                        command.Connection = cnn;
                        // The slip header's LOGICALREF is the same LFREF value that its stock and
                        // serial/lot rows carry in STFICHEREF.
                        command.CommandText = "DELETE FROM " + stFicheTable + " WHERE LOGICALREF=@ficheNo";
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@ficheNo", ficheNostr);

                        command.ExecuteNonQuery();
                        sqlcommand.Connection = cnn;
                        // ONAY '4' together with LFREF '0' marks the transfer as reverted, and a
                        // second call stops at the first check.
                        sqlcommand.CommandText = "UPDATE " + depoTransTable + " SET ONAY='4',LFREF='0' WHERE ID=@id";
                        sqlcommand.Parameters.Clear();
                        sqlcommand.Parameters.AddWithValue("@id", id ?? "");

                        // The update runs on the same connection, so it falls inside the open
                        // transaction and is rolled back with the deletes if anything later fails.
                        sqlcommand.ExecuteNonQuery();

                        command.Connection = cnn;
                        command.CommandText = "COMMIT TRANSACTION";
                        command.Parameters.Clear();

                        // Only after COMMIT returns does the method go on to report "ok". Any
                        // earlier throw leaves the deletes and the update to the rollback below.
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex1)
                    {
                        // Any failing select, delete, update or commit lands here, and
                        // Err().Description below refers to ex1.
                        ProjectData.SetProjectError(ex1);
                        command.Connection = cnn;
                        // The server may already have ended the transaction (a deadlock or a broken
                        // connection); a failing rollback is ignored and ex1 is reported below.
                        command.CommandText = "ROLLBACK TRANSACTION";
                        command.Parameters.Clear();
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                        }
                        this.ErrorString = "error";
                        this.ReceivedData = CompressModule.CompressString(Information.Err().Description);
                        ObjectModule.Log_SqlControl("Logomanualfisgerial 101->" + Information.Err().Description);
                        returnvalue = "error";
                        ProjectData.ClearProjectError();
                        return returnvalue;
                    }
                    // This is the one path that returns "ok", and on it ErrorString and
                    // ReceivedData are left as they were.
                    returnvalue = "ok";
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles each ']' inside it, so ab]c becomes [ab]]c],
        /// and null is treated as empty and gives [].
        /// </summary>
        private static string QuoteSqlName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
    }
}
