/*
 * Copies event-log rows from one ODBC source into a transactions_accesos table on a second source,
 * and checks a user name and password against seg_usuario. Each button handler opens its own
 * connection first through abrirconexion or abrirconexion1, and then works through the shared
 * command, reader and string fields. A query result passes through dataGridView1 on its way to the
 * insert loop. Progress and errors are appended to a text log, and a message box reports the
 * outcome.
 */
namespace s_zeus {
    using System;
    using System.Data;
    using System.Drawing;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using System.Data.Odbc;

    public class Zeus : System.Windows.Forms.Form {

        /// <summary>
        /// Each open call replaces con or con1. Both are null after a failed open, and Dispose
        /// releases both.
        /// </summary>
        public OdbcConnection conexion,con,con1;
        public DateTime ld_fecha;
        public int ll_max;
        public OdbcDataReader dr;
        public OdbcCommand comando;
        /// <summary>
        /// These fields carry per-row values between the steps of button1_Click. user_st and pwd_st
        /// are the credentials that button9_Click checks; nothing in this class assigns them.
        /// </summary>
        public String user_st,pwd_st,fecha_ev,pin_usr,st_usr,tmp_usr,tmp_pwd,us_tip,error_ins;
        /// <summary>
        /// Counts rows handled and keeps growing across clicks, because nothing resets it.
        /// </summary>
        private int cont = 0;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button9;
                       
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.DataGridView dataGridView1;
        
        public Zeus() {
           
            InitializeComponent();
        }

        /// <summary>
        /// Disposing the previous connection first means a repeated click does not leave the
        /// earlier connection open.
        /// </summary>
        public void abrirconexion() {
            try {
                con?.Dispose();
                con = new OdbcConnection();
                con.ConnectionString = "DSN=db_suprema";
                con.Open();
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt" , "Conexion correcta" + Environment.NewLine);
                
            }

            catch (Exception ex) {
                // A failed open leaves the field null and writes the error to the log. Callers then
                // stop, or their commands on this connection fail in their own try blocks.
                con = null;
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Error de conexion o el parametro ya se ha dado de alta" + ex + Environment.NewLine);
            
            }
        }

        /// <summary>
        /// Works like abrirconexion but for the destination source. button1_Click checks for the
        /// null that a failure leaves.
        /// </summary>
        public void abrirconexion1() {
            try {
                con1?.Dispose();
                con1 = new OdbcConnection();
                con1.ConnectionString = "DSN=asistencia_zeus;Uid=dba;pwd=PASSWORD_PLACEHOLDER;" ;
                con1.Open();
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Conexion correcta" + Environment.NewLine);

            }

            catch (Exception ex) {
                con1 = null;
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Error de conexion o el parametro ya se ha dado de alta" + ex + Environment.NewLine);

            }
        }

        private void Form1_Load(object sender, System.EventArgs e) {

        }

        /// <summary>
        /// The flow is: load source events into the grid, open the destination, then insert each
        /// grid row whose event is not stored yet.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {


            abrirconexion();
            try
            {
                // dateadd turns seconds since 1970 into a datetime, so an ndatetime of 86400
                // becomes 1970-01-02 00:00:00. Rows with user 0 or lower are dropped, and the
                // newest come first.
                string consulta = "select dateadd(s,ndatetime, '1970-01-01 00:00:00'),nUserID from TB_EVENT_LOG where nUserID > '0' order by nDateTime desc";
                OdbcDataAdapter dataAdapter = new OdbcDataAdapter(consulta, con);
                DataTable dataTable = new DataTable();
                dataAdapter.Fill(dataTable);
                this.dataGridView1.DataSource = dataTable;

            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Error al verificar usuario" + ex + Environment.NewLine);
                // Clearing the grid keeps rows from an earlier click from showing after a failed
                // load.
                this.dataGridView1.DataSource = null;
                return;
            }


            abrirconexion1();
            if (con1 == null)
            {
                return;
            }
            error_ins = null;
            // The grid has AllowUserToAddRows off, so it holds only the rows returned by the
            // query. A row whose event is already in transactions_accesos is skipped, so another
            // click copies only new events.
            foreach (DataGridViewRow fila in dataGridView1.Rows)
            {
                
                fecha_ev = Convert.ToString(fila.Cells[0].Value);
                pin_usr = Convert.ToString(fila.Cells[1].Value);
                // The next id is MAX(id)+1, queried again for every row so each insert follows the
                // one before. A max of 41 gives 42, and an empty table returns NULL, which gives
                // 1.
                string consulta = "SELECT MAX(id) from transactions_accesos";
                cont++;
                comando = new OdbcCommand(consulta, con1);
                dr = comando.ExecuteReader();

                while (dr.Read())
                {
                    // A NULL max and a max of 0 both lead to id 1 in the branch below.
                    ll_max = dr.IsDBNull(0) ? 0 : Convert.ToInt32(dr[0].ToString());
                    try
                     {
                        if (ll_max == 0)
                        {
                            ll_max++;
                        }
                        else
                        {
                            ll_max = Convert.ToInt32(dr[0].ToString());
                            ll_max++;
                        }
                    }
                    catch (Exception ex)
                     {
                        // If the conversion fails, the error is recorded and whatever ll_max
                        // already holds is still incremented.
                        error_ins = ex.ToString();
                        ll_max++;
                    }
                    // Column 0 holds the converted event date. It is read back from its text form
                    // and rewritten as yyyy-MM-dd HH:mm:ss before being stored.
                    ld_fecha = Convert.ToDateTime(fecha_ev);
                    fecha_ev = ld_fecha.ToString("yyyy-MM-dd HH:mm:ss");
                   
                    try
                    {
                        // The duplicate check compares the date and time parts separately,
                        // together with pin and the fixed ip '0'. A match skips the insert for
                        // this row only.
                        comando = new OdbcCommand("SELECT COUNT(*) FROM transactions_accesos WHERE date_n = ? AND time_n = ? AND pin = ? AND ip = ?", con1);
                        comando.Parameters.AddWithValue("@date_n", ld_fecha.ToString("yyyy-MM-dd"));
                        comando.Parameters.AddWithValue("@time_n", ld_fecha.ToString("HH:mm:ss"));
                        comando.Parameters.AddWithValue("@pin", pin_usr ?? string.Empty);
                        comando.Parameters.AddWithValue("@ip", "0");
                        if (Convert.ToInt32(comando.ExecuteScalar()) > 0)
                        {
                            continue;
                        }
                        string inser = "INSERT INTO transactions_accesos ( id, date_n, time_n,pin,ip ) VALUES ( ?, ? , ? ,? , '0'   );";
                        ListViewItem message = new ListViewItem();
                        message.ForeColor = Color.Green;
                        message.Text = "Checada descargada del usuario: " + pin_usr + " en la lectora: 0" + " en la fecha: " + fecha_ev;
                                              
                        comando = new OdbcCommand(inser, con1);
                        // Both date_n and time_n receive the full yyyy-MM-dd HH:mm:ss text, and
                        // the SQL fixes ip to '0'. The id is passed as text.
                        comando.Parameters.AddWithValue("@id", ll_max.ToString());
                        comando.Parameters.AddWithValue("@date_n", fecha_ev);
                        comando.Parameters.AddWithValue("@time_n", fecha_ev);
                        comando.Parameters.AddWithValue("@pin", pin_usr ?? string.Empty);
                        comando.ExecuteNonQuery();
                        System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Checada descargada del usuario: " + pin_usr + " en la lectora: 0" + " en la fecha: " + fecha_ev + Environment.NewLine);

                    }
                    catch (Exception ex)
                    {
                        // error_ins keeps only the latest error, and the loop goes on to the next
                        // rows.
                        error_ins = ex.ToString();
                        ListViewItem message = new ListViewItem();
                        message.ForeColor = Color.Red;
                        message.Text = "Error en la inserccion: " + error_ins;
                    }
                    
                }
                // The reader is closed before the next row runs its commands on the same
                // connection.
                dr.Close();
                fecha_ev = "";
                pin_usr = "";
         
            }
            // The message shows the last insert error, or completion when none occurred.
            System.Windows.Forms.MessageBox.Show(error_ins == null ? "Descarga completa" : "Error en la inserccion: " + error_ins);
        }

        /// <summary>
        /// Looks up the user and password pair and accepts a match only when the returned values
        /// equal the entered ones.
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {


            abrirconexion();
            tmp_usr = null;
            tmp_pwd = null;
            try
            {
                // ODBC binds the ? placeholders by position, so the order of the parameters added
                // below must match; their names are ignored.
                string consulta = "select usua_clave,usua_passwd from seg_usuario where usua_clave=? and usua_passwd=? ;";
                comando = new OdbcCommand(consulta, con);
                comando.Parameters.AddWithValue("@usua_clave", user_st ?? string.Empty);
                comando.Parameters.AddWithValue("@usua_passwd", pwd_st ?? string.Empty);
                dr = comando.ExecuteReader();
                // If several rows match, the last one read wins.
                while (dr.Read())
                {
                    tmp_usr = dr[0].ToString();
                    tmp_pwd = dr[1].ToString();
                }
                dr.Close();
            }
            catch (Exception ex)
            {
                System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Error al verificar usuario" + ex + Environment.NewLine);

            }

            // tmp_usr and tmp_pwd stay null unless this lookup found a row.
            if (tmp_usr != null && user_st == tmp_usr && pwd_st == tmp_pwd)
            {

                // The welcome message appears only when the password is "temps" or the user is
                // "admin". Other matching users see no message.
                if (pwd_st == "temps" || tmp_pwd.Equals("temps") || user_st == "admin" || user_st.Equals("admin"))
                {
                    try
                    {
                        comando.ExecuteNonQuery();
                        System.Windows.Forms.MessageBox.Show("Bienvenido a Zeus");

                    }
                    catch (Exception ex)
                    {
                        System.IO.File.AppendAllText(@"C:\Asistencia_Zeus\Desc.txt", "Error al actualizar" + ex + Environment.NewLine);

                    }
                }
            }
            else
            {
                // Shown when the lookup returned no row, returned different values, or failed and
                // was logged.
                System.Windows.Forms.MessageBox.Show("Usuario no valido");
            }


        }

                /// <summary>
                /// Disposes the designer components and the ODBC connections.
                /// </summary>
                protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            // The connections are released only on an explicit Dispose, not during finalization.
            if (disposing) {
                con?.Dispose();
                con1?.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the two buttons, the title label and the grid. The grid is 1 by 1 pixels, so it
        /// barely shows and mainly holds the query rows for button1_Click.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Zeus));
            this.button1 = new System.Windows.Forms.Button();
            this.button9 = new System.Windows.Forms.Button();
            this.label15 = new System.Windows.Forms.Label();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Century Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(204, 32);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(83, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "Descargar";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button9
            // 
            this.button9.Font = new System.Drawing.Font("Century Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button9.Location = new System.Drawing.Point(204, 64);
            this.button9.Name = "button9";
            this.button9.Size = new System.Drawing.Size(83, 23);
            this.button9.TabIndex = 2;
            this.button9.Text = "Entrar";
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += new System.EventHandler(this.button9_Click);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.BackColor = System.Drawing.Color.Transparent;
            this.label15.Font = new System.Drawing.Font("Century Gothic", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label15.Location = new System.Drawing.Point(173, 9);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(149, 20);
            this.label15.TabIndex = 108;
            this.label15.Text = "Descarga Suprema";
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.Location = new System.Drawing.Point(430, 68);
            this.dataGridView1.MinimumSize = new System.Drawing.Size(1, 1);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.Size = new System.Drawing.Size(1, 1);
            this.dataGridView1.TabIndex = 109;
            // 
            // Zeus
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(481, 115);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.label15);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button9);
            this.Name = "Zeus";
            this.Text = "Zeus";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }

}
