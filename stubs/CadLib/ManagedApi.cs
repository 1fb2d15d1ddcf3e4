// Replacement for the target library's managed API (mstManagedAPI), which cannot be had here:
// the login dialog, and the library connection with what the publication options dialog reads.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using MSDbPublish;

namespace mstManagedAPI
{
    public class LibDatabase
    {
        string m_FileName;

        public void Connect(string server, string database, string user, string password, bool readOnly) =>
            m_FileName = DatabaseFile.Open(server, database);

        public void Disconnect() => m_FileName = null;

        /// <summary>
        /// The id and name of each object of a category: "Project" or "Building".
        /// </summary>
        public List<KeyValuePair<int, string>> GetObjects(string category) =>
            DatabaseFile.Read(m_FileName).Elements("object").Where(o => (string)o.Attribute("category") == category)
                .Select(o => new KeyValuePair<int, string>((int)o.Attribute("id"), (string)o.Attribute("name"))).ToList();

        public List<string> GetCoordGridNames() =>
            DatabaseFile.Read(m_FileName).Elements("grid").Select(g => (string)g.Attribute("name")).ToList();
    }

    public static class mstUI
    {
        /// <summary>
        /// A modal dialog with the four fields; true, and the fields filled, on OK.
        /// </summary>
        public static bool ShowLoginDlg(IntPtr owner, ref string server, ref string database, ref string user, ref string password)
        {
            string[] names = { "server", "database", "user", "password" };
            string[] captions = { "Сервер (папка)", "База данных", "Пользователь", "Пароль" };
            string[] values = { server, database, user, password };
            using (var dialog = new Form { Text = "Подключение к базе данных", ClientSize = new Size(380, 170), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                for (int i = 0; i < names.Length; i++)
                {
                    dialog.Controls.Add(new Label { Text = captions[i], Location = new Point(10, 13 + 30 * i), AutoSize = true });
                    dialog.Controls.Add(new TextBox { Name = names[i], Text = values[i], Location = new Point(130, 10 + 30 * i), Width = 240, UseSystemPasswordChar = i == 3 });
                }
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(210, 135) };
                var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(295, 135) };
                dialog.Controls.AddRange(new Control[] { ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                server = dialog.Controls["server"].Text;
                database = dialog.Controls["database"].Text;
                user = dialog.Controls["user"].Text;
                password = dialog.Controls["password"].Text;
                return true;
            }
        }
    }
}
