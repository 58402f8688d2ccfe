/*
 * Keeps the covered-strategy state in a SQLite file beside the program, in two tables.
 * ExecuteStatus holds one row per run, keyed by nCoveredCode, whose nReleaseTime stays empty while
 * the run is active. CoveredStrategy holds one row per leg, keyed by nGuid and linked to its run
 * by nCoveredCode. The tables exist only after InitalSQLite has run, so calls made before it just
 * log errors; InitalSQLite also reloads the legs of the single active run. ReviseCoveredStrategy,
 * RunModifyStrategy, ReplaceEntrustDeal and StopCoveredStrategy write rows, and the two Serch
 * methods read history. Each method opens its own connection and hands exception messages to
 * coveredMethod.Log instead of throwing, so callers may get empty or partial results.
 */
using static CoveredTrader.CoveredTrader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace CoveredTrader
{
    class DataCollation
    {
        // 設定檔名
        private static string FileDir =
            System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // 連線字串
        private static string connString = $"Data Source={FileDir}\\SQLite.db;Version=3;";

        /// <summary>
        /// Creates both tables if needed, then returns the legs of the one run still active. With
        /// zero active runs the list is empty. With more than one, the count is logged and the list
        /// is also empty, so the caller can't tell that case from a fresh database except through
        /// the log.
        /// </summary>
        public static List<CoveredStrategy> InitalSQLite()
        {
            List<CoveredStrategy> returnSqlList = new List<CoveredStrategy>();
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        // Dates and times are kept as text. A run counts as active while
                        // nReleaseTime is empty or NULL.
                        command.CommandText = "CREATE TABLE IF NOT EXISTS " +
                            "ExecuteStatus " +
                            "(nDate VARCHAR(10) NOT NULL, " +
                            "nTime VARCHAR(10) NOT NULL, " +
                            "nCoveredCode VARCHAR(40) NOT NULL, " +
                            "nReleaseTime VARCHAR(20), " +
                            "nMemo VARCHAR(20));";
                        // A failed CREATE is logged and the method carries on; the SELECTs below
                        // then fail on the missing table and are logged too.
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }

                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "CREATE TABLE IF NOT EXISTS " +
                            "CoveredStrategy " +
                            "(nCoveredCode VARCHAR(40) NOT NULL, " +
                            "nContractCode VARCHAR(40) NOT NULL, " +
                            "nSide NUMERIC(10,0) NOT NULL, " +
                            "nEntrustDeal NUMERIC(10,2) NOT NULL, " +
                            "nGuid VARCHAR(40) NOT NULL, " +
                            "nDealTime VARCHAR(20), " +
                            "nSetupProfit NUMERIC(10,0) NOT NULL, " +
                            "nSetupLoss NUMERIC(10,0) NOT NULL);";
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }

                    // Holds the nCoveredCode of every unreleased ExecuteStatus row. A code found
                    // in two unreleased rows is added twice, so it alone makes the count 2 and
                    // blocks the reload.
                    List<string> activeCodeList = new List<string>();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "SELECT * FROM ExecuteStatus;";
                        try
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // A NULL column comes back as DBNull, whose ToString is an
                                    // empty string, so NULL and blank release times are both
                                    // treated as not yet released.
                                    if (reader["nReleaseTime"].ToString().Trim().Equals(String.Empty))
                                    {
                                        // 尚未被解除
                                        activeCodeList.Add(reader["nCoveredCode"].ToString().Trim());
                                    }
                                }
                                reader.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }

                    // Example: rows A (released) and B (release time empty) give a list of just B,
                    // so the legs whose nCoveredCode is B are loaded.
                    if (activeCodeList.Count == 1)
                    {
                        // 未被解除的策略只有一組
                        using (var command = new SQLiteCommand(String.Empty, conn))
                        {
                            command.CommandText = "SELECT * FROM CoveredStrategy WHERE nCoveredCode = $nCoveredCode;";
                            command.Parameters.AddWithValue("nCoveredCode", activeCodeList[0]);
                            try
                            {
                                using (var reader = command.ExecuteReader())
                                {
                                    while (reader.Read())
                                    {
                                        // int.Parse and double.Parse run on the stored text with
                                        // the current culture. A value they reject throws, the
                                        // catch below logs it, and only the legs read before that
                                        // row are returned.
                                        CoveredStrategy iItemToAdd = new CoveredStrategy()
                                        {
                                            CoveredCode = reader["nCoveredCode"].ToString().Trim(),
                                            ContractCode = reader["nContractCode"].ToString().Trim(),
                                            Side = int.Parse(reader["nSide"].ToString().Trim()),
                                            EntrustDeal = double.Parse(reader["nEntrustDeal"].ToString().Trim()),
                                            Guid = reader["nGuid"].ToString().Trim(),
                                            DealTime = reader["nDealTime"].ToString().Trim(),
                                            SetupProfit = int.Parse(reader["nSetupProfit"].ToString().Trim()),
                                            SetupLoss = int.Parse(reader["nSetupLoss"].ToString().Trim())
                                        };
                                        returnSqlList.Add(iItemToAdd);
                                    }
                                    reader.Close();
                                }
                            }
                            catch (Exception e)
                            {
                                coveredMethod.Log(e.Message);
                            }
                            command.Cancel();
                        }
                    }
                    else if (activeCodeList.Count > 1)
                    {
                        // The log message reads in the program's language: a count of existing
                        // combined strategies and that the program can't run.
                        coveredMethod.Log(string.Format("現存組合策略共 {0}組，無法執行", activeCodeList.Count));
                    }

                    activeCodeList.Clear();
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    // Close in finally runs even after a logged failure; the using block then
                    // disposes the connection.
                    conn.Close();
                }
            }
            return returnSqlList;
        }

        // 寫入或修改
        public static void ReviseCoveredStrategy(bool isInsert, ExecuteStatus executeStatus, List<CoveredStrategy> coveredStrategyList, List<string> coveredCodeList)
        {
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();

                    if (isInsert)
                    {
                        using (var command = new SQLiteCommand(String.Empty, conn))
                        {
                            command.CommandText = "INSERT INTO " +
                                "ExecuteStatus (nDate, nTime, nCoveredCode, nReleaseTime, nMemo) " +
                                "VALUES ($nDate, $nTime, $nCoveredCode, $nReleaseTime, $nMemo);";
                            command.Parameters.AddWithValue("nDate", executeStatus.nDate);
                            command.Parameters.AddWithValue("nTime", executeStatus.nTime);
                            command.Parameters.AddWithValue("nCoveredCode", executeStatus.nCoveredCode);
                            // nReleaseTime is stored exactly as passed. A run inserted with it
                            // empty or null is the one InitalSQLite later reloads as active.
                            command.Parameters.AddWithValue("nReleaseTime", executeStatus.nReleaseTime);
                            command.Parameters.AddWithValue("nMemo", executeStatus.nMemo);
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                coveredMethod.Log(e.Message);
                            }
                            command.Cancel();
                        }

                        // One INSERT per leg; an empty list adds only the run row.
                        for (int i = 0; i < coveredStrategyList.Count; i++)
                        {
                            using (var command = new SQLiteCommand(String.Empty, conn))
                            {
                                command.CommandText = "INSERT INTO " +
                                    "CoveredStrategy (nCoveredCode, nContractCode, nSide, nEntrustDeal, nGuid, nDealTime, nSetupProfit, nSetupLoss) " +
                                    "VALUES ($nCoveredCode, $nContractCode, $nSide, $nEntrustDeal, $nGuid, $nDealTime, $nSetupProfit, $nSetupLoss);";
                                command.Parameters.AddWithValue("nCoveredCode", coveredStrategyList[i].CoveredCode);
                                command.Parameters.AddWithValue("nContractCode", coveredStrategyList[i].ContractCode);
                                command.Parameters.AddWithValue("nSide", coveredStrategyList[i].Side);
                                command.Parameters.AddWithValue("nEntrustDeal", coveredStrategyList[i].EntrustDeal);
                                command.Parameters.AddWithValue("nGuid", coveredStrategyList[i].Guid);
                                command.Parameters.AddWithValue("nDealTime", coveredStrategyList[i].DealTime);
                                command.Parameters.AddWithValue("nSetupProfit", coveredStrategyList[i].SetupProfit);
                                command.Parameters.AddWithValue("nSetupLoss", coveredStrategyList[i].SetupLoss);
                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    coveredMethod.Log(e.Message);
                                }
                                command.Cancel();
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < coveredCodeList.Count; i++)
                        {
                            using (var command = new SQLiteCommand(String.Empty, conn))
                            {
                                // Stamps every ExecuteStatus row with this code, overwriting an
                                // earlier release time if there was one. Once the stamp is set,
                                // InitalSQLite no longer counts the run as active.
                                command.CommandText = "UPDATE ExecuteStatus SET nReleaseTime = $nReleaseTime WHERE nCoveredCode = $nCoveredCode;";
                                // Local time as text, e.g. 19 characters in the form
                                // year/month/day hour:minute:second, within the VARCHAR(20)
                                // column.
                                command.Parameters.AddWithValue("nReleaseTime", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
                                command.Parameters.AddWithValue("nCoveredCode", coveredCodeList[i]);
                                try
                                {
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception e)
                                {
                                    coveredMethod.Log(e.Message);
                                }
                                command.Cancel();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        // 修改策略(核心程序 - 調整mapping)
        public static void RunModifyStrategy(List<CoveredStrategy> coveredStrategyList)
        {
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();

                    // Each leg is updated with its own command, so one failure is logged and the
                    // remaining legs are still updated.
                    for (int i = 0; i < coveredStrategyList.Count; i++)
                    {
                        using (var command = new SQLiteCommand(String.Empty, conn))
                        {
                            command.CommandText = "UPDATE CoveredStrategy " +
                                "SET nSetupProfit = $nSetupProfit, nSetupLoss = $nSetupLoss " +
                                "WHERE nGuid = $nGuid;";
                            command.Parameters.AddWithValue("nSetupProfit", coveredStrategyList[i].SetupProfit);
                            command.Parameters.AddWithValue("nSetupLoss", coveredStrategyList[i].SetupLoss);
                            command.Parameters.AddWithValue("nGuid", coveredStrategyList[i].Guid);
                            try
                            {
                                command.ExecuteNonQuery();
                            }
                            catch (Exception e)
                            {
                                coveredMethod.Log(e.Message);
                            }
                            command.Cancel();
                        }
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        // 更換成交價
        public static void ReplaceEntrustDeal(double entrustdeal, String dealtime, String guid)
        {
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "UPDATE CoveredStrategy " +
                            "SET nEntrustDeal = $nEntrustDeal, nDealTime = $nDealTime " +
                            "WHERE nGuid = $nGuid;";
                        command.Parameters.AddWithValue("nEntrustDeal", entrustdeal);
                        command.Parameters.AddWithValue("nDealTime", dealtime);
                        command.Parameters.AddWithValue("nGuid", guid);
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }


        // 停止策略
        public static void StopCoveredStrategy(ExecuteStatus executeStatus)
        {
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "UPDATE ExecuteStatus " +
                            "SET nMemo = $nMemo " +
                            "WHERE nCoveredCode = $nCoveredCode;";
                        command.Parameters.AddWithValue("nMemo", executeStatus.nMemo);
                        command.Parameters.AddWithValue("nCoveredCode", executeStatus.nCoveredCode);
                        try
                        {
                            command.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        // 查詢歷史紀錄
        public static List<ExecuteStatus> SerchExecuteStatus(int sBeginDate, int sFinalDate)
        {
            List<ExecuteStatus> returnSqlList = new List<ExecuteStatus>();
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "SELECT * FROM ExecuteStatus;";
                        try
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // An nDate that isn't a plain integer throws here; the catch
                                    // logs it and the method returns only the rows matched before
                                    // that one.
                                    int iDate = int.Parse(reader["nDate"].ToString().Trim());
                                    if (iDate >= sBeginDate && iDate <= sFinalDate)
                                    {
                                        ExecuteStatus iItemToAdd = new ExecuteStatus()
                                        {
                                            nDate = reader["nDate"].ToString().Trim(),
                                            nTime = reader["nTime"].ToString().Trim(),
                                            nCoveredCode = reader["nCoveredCode"].ToString().Trim(),
                                            nReleaseTime = reader["nReleaseTime"].ToString().Trim(),
                                            nMemo = reader["nMemo"].ToString().Trim()
                                        };
                                        returnSqlList.Add(iItemToAdd);
                                    }
                                }
                                reader.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            return returnSqlList;
        }

        // 查詢歷史紀錄相對應的策略
        public static List<CoveredStrategy> SerchCoveredStrategy(List<string> coveredCodeList)
        {
            List<CoveredStrategy> returnSqlList = new List<CoveredStrategy>();
            using (var conn = new SQLiteConnection(connString))
            {
                try
                {
                    conn.Open();
                    using (var command = new SQLiteCommand(String.Empty, conn))
                    {
                        command.CommandText = "SELECT * FROM CoveredStrategy;";
                        try
                        {
                            using (var serchReader = command.ExecuteReader())
                            {
                                while (serchReader.Read())
                                {
                                    // Match is exact and case-sensitive against the trimmed stored
                                    // code. A null coveredCodeList throws at the first row and is
                                    // logged, giving an empty result.
                                    if (coveredCodeList.Exists(p => p.Equals(serchReader["nCoveredCode"].ToString().Trim())))
                                    {
                                        CoveredStrategy iItemToAdd = new CoveredStrategy()
                                        {
                                            CoveredCode = serchReader["nCoveredCode"].ToString().Trim(),
                                            ContractCode = serchReader["nContractCode"].ToString().Trim(),
                                            Side = int.Parse(serchReader["nSide"].ToString().Trim()),
                                            EntrustDeal = double.Parse(serchReader["nEntrustDeal"].ToString().Trim()),
                                            Guid = serchReader["nGuid"].ToString().Trim(),
                                            DealTime = serchReader["nDealTime"].ToString().Trim(),
                                            SetupProfit = int.Parse(serchReader["nSetupProfit"].ToString().Trim()),
                                            SetupLoss = int.Parse(serchReader["nSetupLoss"].ToString().Trim())
                                        };
                                        returnSqlList.Add(iItemToAdd);
                                    }
                                }
                                serchReader.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            coveredMethod.Log(e.Message);
                        }
                        command.Cancel();
                    }
                }
                catch (Exception e)
                {
                    coveredMethod.Log(e.Message);
                }
                finally
                {
                    conn.Close();
                }
            }
            return returnSqlList;
        }
    }
}
