/*
 * Wraps ADO.NET calls against the database named by the connString connection string. Each
 * instance keeps one SqlConnection, created lazily and reopened by getConn. Each Execute method
 * builds a new command on it, runs it and closes the connection in finally, so an instance can run
 * several statements in turn. The ExecuteReader overloads instead return an open reader whose
 * closing closes the connection. Caught exceptions are rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;

namespace ProductWeb
{
    public class SQLHelper
    {
        /// <summary>
        /// Created once per instance by getConn and reused; every method except a successful
        /// ExecuteReader leaves it closed.
        /// </summary>
        private SqlConnection sqlConn = null;//申明连接对象
        /// <summary>
        /// Replaced by each call, so it only refers to the most recent command.
        /// </summary>
        private SqlCommand sqlCom = null;//sqlCommand对象；
        /// <summary>
        /// Holds the reader from the latest ExecuteReader or ExecuteQuery; the ExecuteReader
        /// finally blocks test it to decide whether the connection must stay open.
        /// </summary>
        private SqlDataReader sdr = null;//SqlDataReader对象表示:就是专门做数据读取工作；这个对象可以大大提高应用程序的性能；并且是采用顺序读取数据库中的数据！
                                         //构造函数不带参数
                                         //初始化连接对象
        public SQLHelper()
        {

        }

        //获得连接对象
        private SqlConnection getConn()
        {
            // Read on every call, though only used when the connection is first created.
            String strConn = ConfigurationManager.ConnectionStrings["connString"].ConnectionString;
            if (sqlConn == null)
            {
                sqlConn = new SqlConnection(strConn);
                sqlConn.Open();
            }
            // The Execute methods close the connection after each command, so this reopens it for
            // the next one.
            if (sqlConn.State == ConnectionState.Closed)
            {
                sqlConn.Open();
            }
            return sqlConn;
        }

        //insert update delete 语句操作
        //执行增删改语句 参数1：要执行的sql语句 参数2：命令类型
        public int ExecuteNonQuery(String strSql, CommandType ct)
        {
            int result = 0;
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());//实例化sqlCom对象
                sqlCom.CommandType = ct;//指定命令类型
                result = sqlCom.ExecuteNonQuery();//执行操作，并返回受影响的行数
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs after success and failure alike, so the connection is not left open by this
                // call.
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();//关闭连接
                }
            }
            return result;
        }

        //执行增删改语句 参数1：要执行的sql语句 参数2：插入的数据 参数3：命令类型
        public int ExecuteNonQuery(String strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            int result = 0;
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                sqlCom.Parameters.AddRange(sqlPara);
                result = sqlCom.ExecuteNonQuery();
                // Detaching the parameters lets the caller's SqlParameter objects be added to
                // another command, since a parameter can belong to only one collection at a time.
                sqlCom.Parameters.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
            return result;
        }

        //返回第一行第一列的数据
        public object ExecuteScalar(String strSql, CommandType ct)
        {
            object result;
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                // Returns null when the query yields no rows; count(*) always yields one.
                result = sqlCom.ExecuteScalar();//返回结果为第一行第一列的值

            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
            return result;
        }

        public object ExecuteScalar(String strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            object result;
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                sqlCom.Parameters.AddRange(sqlPara);
                result = sqlCom.ExecuteScalar();//返回结果为第一行第一列的值
                sqlCom.Parameters.Clear();
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
            return result;
        }

        //ExecuteReader：返回 SqlDataDeader（游标只进只读的数据集合）
        public SqlDataReader ExecuteReader(String strSql, CommandType ct)
        {
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                // CloseConnection ties the connection to the reader: closing the reader closes the
                // connection.
                sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection);//读取器关闭时关闭连接
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                // After a successful call the reader is open, so the connection stays open for the
                // caller; it is closed here only if no open reader exists.
                if (sqlConn.State == ConnectionState.Open && (sdr == null || sdr.IsClosed))//读取器未返回时才关闭连接
                {
                    sqlConn.Close();
                }
            }
            // The caller owns the reader and must close it to release the connection.
            return sdr;
        }

        //参数化查询，ExecuteReader
        public SqlDataReader ExecuteReader(String strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            try
            {
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                sqlCom.Parameters.AddRange(sqlPara);
                sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection);//读取器关闭时关闭连接
                sqlCom.Parameters.Clear();
            }
            catch (Exception ex)
            {

                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open && (sdr == null || sdr.IsClosed))//读取器未返回时才关闭连接
                {
                    sqlConn.Close();
                }
            }
            return sdr;
        }

        //执行查询返回 DataTable
        public DataTable ExecuteQuery(String strSql, CommandType ct)
        {
            DataTable dt;
            try
            {
                dt = new DataTable();
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                // Disposing the reader at the end of the using block closes the connection through
                // CloseConnection, so the finally check normally finds it already closed.
                using (sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    // Load copies all rows into memory, so the returned table stays usable after
                    // the connection closes.
                    dt.Load(sdr);//把sdr 加载到dt
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
            return dt;//返回dt
        }

        //参数化查询
        public DataTable ExecuteQuery(String strSql, SqlParameter[] sqlPara, CommandType ct)
        {
            DataTable dt;
            try
            {
                dt = new DataTable();
                sqlCom = new SqlCommand(strSql, getConn());
                sqlCom.CommandType = ct;
                // Same steps as the plain overload, with the parameters attached for the query and
                // detached after it.
                sqlCom.Parameters.AddRange(sqlPara);
                using (sdr = sqlCom.ExecuteReader(CommandBehavior.CloseConnection))
                {
                    dt.Load(sdr);//把sdr 加载到dt
                }
                sqlCom.Parameters.Clear();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
            return dt;//返回dt
        }
    }
}
