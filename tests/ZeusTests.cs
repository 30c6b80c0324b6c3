/*
 * Integration tests drive the Zeus form end to end against two ODBC databases: db_suprema as the
 * reader source and asistencia_zeus as the copy target. Each test seeds tables through Sql, runs
 * the form through Click, then checks the message box text and the copied rows. Click and Login
 * block in Application.Run until the form closes itself.
 */
namespace s_zeus {
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;
    using Xunit;

    // The tests share the databases that stubs/start-db sets up, so they stay in one class.
    public class ZeusTests {

        /// <summary>
        /// Runs one statement on the named DSN, binding values in order to the ? markers, and
        /// returns the first column of each result row as text; statements without rows return an
        /// empty list.
        /// </summary>
        private static List<string> Sql(string dsn, string sql, params object[] values) {
            List<string> rows = new List<string>();
            using (OdbcConnection con = new OdbcConnection("DSN=" + dsn + ";Uid=dba;pwd=PASSWORD_PLACEHOLDER;")) {
                con.Open();
                OdbcCommand comando = new OdbcCommand(sql, con);
                foreach (object value in values) {
                    comando.Parameters.AddWithValue("?", value);
                }
                using (OdbcDataReader dr = comando.ExecuteReader()) {
                    while (dr.Read()) {
                        rows.Add(dr[0].ToString());
                    }
                }
            }
            return rows;
        }

        // Shows the form as Main does, clicks the named button (again after running again, if given) and
        // returns the text of the last box shown.
        private static string Click(Zeus zeus, string button, Action again = null) {
            string text = null;
            // A Windows Forms timer ticks on the UI thread, so it fires only while a message loop
            // runs, such as that of a modal box opened by the click; if no such form appears, text
            // stays null.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                foreach (Form form in Application.OpenForms) {
                    // The box is recognised by a private instance field msgbox_text, and closing
                    // it lets the blocked click return.
                    FieldInfo field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field != null) {
                        text = (string)field.GetValue(form);
                        form.Close();
                        break;
                    }
                }
            };
            zeus.Shown += (s, e) => {
                timer.Start();
                ((Button)zeus.Controls[button]).PerformClick();
                // Runs between the two clicks so a test can change the database and see the second
                // result; text keeps only the last box read.
                if (again != null) {
                    again();
                    ((Button)zeus.Controls[button]).PerformClick();
                }
                timer.Stop();
                zeus.Close();
            };
            Application.Run(zeus);
            return text;
        }

        private static List<string> Copies() {
            return Sql("asistencia_zeus", "select concat_ws('|', id, date_n, time_n, pin, ip) from transactions_accesos order by id");
        }

        [Fact]
        public void DownloadCopiesReaderEventsNewestFirst() {
            Sql("db_suprema", "delete from TB_EVENT_LOG");
            Sql("asistencia_zeus", "delete from transactions_accesos");
            // 86400 seconds is 1970-01-02 00:00:00 for user 7, and 90061 is 86400 plus 3661, so
            // 01:01:01 for user 8; the user 0 event is expected not to be copied, and id 1 goes to
            // the latest event.
            Sql("db_suprema", "insert into TB_EVENT_LOG (nDateTime, nUserID) values (?, ?), (?, ?), (?, ?)", 86400, 7, 90061, 8, 95000, 0);
            File.Delete(@"C:\Asistencia_Zeus\Desc.txt");

            Assert.Equal("Descarga completa", Click(new Zeus(), "button1"));
            Assert.Equal(new[] { "1|1970-01-02|01:01:01|8|0", "2|1970-01-02|00:00:00|7|0" }, Copies());
            // A second download must add no duplicate rows, and the log file must record the copy.
            Click(new Zeus(), "button1");
            Assert.Equal(2, Copies().Count);
            Assert.Contains("Checada descargada del usuario: 7 en la lectora: 0 en la fecha: 1970-01-02 00:00:00",
                File.ReadAllText(@"C:\Asistencia_Zeus\Desc.txt"));
        }

        [Fact]
        public void DownloadContinuesFromTheHighestId() {
            Sql("db_suprema", "delete from TB_EVENT_LOG");
            Sql("asistencia_zeus", "delete from transactions_accesos");
            Sql("asistencia_zeus", "insert into transactions_accesos values (?, ?, ?, ?, ?), (?, ?, ?, ?, ?)",
                41, "2020-01-01", "08:00:00", "3", "0", 5, "2020-01-01", "09:00:00", "4", "0");
            Sql("db_suprema", "insert into TB_EVENT_LOG (nDateTime, nUserID) values (?, ?)", 0, 9);

            Click(new Zeus(), "button1");
            // Ordered by id, the rows are 5, 41, then the new one, which takes 41 plus one.
            Assert.Equal("42|1970-01-01|00:00:00|9|0", Copies()[2]);
        }

        [Fact]
        public void DownloadStopsWhenTheTargetDatabaseIsUnreachable() {
            Sql("db_suprema", "delete from TB_EVENT_LOG");
            Sql("db_suprema", "insert into TB_EVENT_LOG (nDateTime, nUserID) values (?, ?)", 0, 9);
            // Revoking the dba grants makes asistencia_zeus unreachable; the test expects no box,
            // so Click returns null, and finally restores the grants even when the assertion
            // fails.
            Process.Start("mariadb", "-e \"revoke all on asistencia_zeus.* from dba@localhost\"").WaitForExit();
            try {
                Assert.Null(Click(new Zeus(), "button1"));
            } finally {
                Process.Start("mariadb", "-e \"grant all on asistencia_zeus.* to dba@localhost\"").WaitForExit();
            }
        }

        private static string Login(string user, string password) {
            Zeus zeus = new Zeus();
            zeus.user_st = user;
            zeus.pwd_st = password;
            return Click(zeus, "button9");
        }

        [Fact]
        public void LoginWelcomesAdminOrTempsPasswordAndRefusesUnknown() {
            Sql("db_suprema", "delete from seg_usuario");
            Sql("db_suprema", "insert into seg_usuario values (?, ?), (?, ?)", "admin", "secreto", "pedro", "temps");

            Assert.Equal("Bienvenido a Zeus", Login("admin", "secreto"));
            Assert.Equal("Bienvenido a Zeus", Login("pedro", "temps"));
            Assert.Equal("Usuario no valido", Login("admin", "mala"));
            Assert.Equal("Usuario no valido", Login(string.Empty, string.Empty));
            Assert.Equal("Usuario no valido", Login(null, null));

            Zeus zeus = new Zeus();
            zeus.user_st = "admin";
            zeus.pwd_st = "secreto";
            // Deleting the users between clicks shows the second click reads seg_usuario again
            // rather than reusing the first success.
            Assert.Equal("Usuario no valido", Click(zeus, "button9", () => Sql("db_suprema", "delete from seg_usuario")));
        }
    }
}
