/*
 * A fixed-size dialog with three drop-down lists filled from the library database, two check
 * boxes, and OK and Cancel buttons bound to Enter and Esc. Read-only properties read the choices
 * back from the controls: the project and building become owner ids (-1 when nothing is chosen),
 * the grid becomes a name (empty when none is chosen), and the check boxes become two flags.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NavisToCadLib
{
    /// <summary>
    /// Окно общих опций публикации: проект, здание и координатная сетка из базы данных,
    /// публикация дерева элементов и публикация в "Поверхность".
    /// </summary>
    class PubOptsDlg : Form
    {
        ComboBox projectBox, buildingBox, gridBox;
        CheckBox elementTreeBox, landSurfaceBox;

        public PubOptsDlg(mstManagedAPI.LibDatabase db)
        {
            Text = "Опции публикации";
            ClientSize = new Size(400, 200);
            FormBorderStyle = FormBorderStyle.FixedDialog;

            projectBox = AddList("projectBox", "Проект", 0, db.GetObjects("Project"));
            buildingBox = AddList("buildingBox", "Здание", 1, db.GetObjects("Building"));
            gridBox = AddList("gridBox", "Координатная сетка", 2, db.GetCoordGridNames());
            // The project and building properties below match items as KeyValuePair<int, string>,
            // so showing Value lists the names while Key stays the id. Grid items are read as
            // plain strings and need no display member.
            projectBox.DisplayMember = buildingBox.DisplayMember = "Value";

            elementTreeBox = new CheckBox { Name = "elementTreeBox", Text = "Публиковать дерево элементов", Location = new Point(10, 100), AutoSize = true };
            landSurfaceBox = new CheckBox { Name = "landSurfaceBox", Text = "Публиковать в \"Поверхность\"", Location = new Point(10, 130), AutoSize = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(230, 165) };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(315, 165) };
            Controls.AddRange(new Control[] { elementTreeBox, landSurfaceBox, ok, cancel });
            // The OK button carries DialogResult.OK, so Enter or a click closes a ShowDialog call
            // with OK. Esc or Cancel closes it with Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        ComboBox AddList(string name, string caption, int row, IEnumerable items)
        {
            // Rows are 30 pixels apart, so row 0 sits at y 10 and row 2 at y 70. DropDownList
            // allows no typing, so SelectedItem is either a loaded item or null.
            var list = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 10 + 30 * row), Width = 240 };
            foreach (object item in items)
                list.Items.Add(item);
            Controls.Add(new Label { Text = caption, Location = new Point(10, 13 + 30 * row), AutoSize = true });
            Controls.Add(list);
            return list;
        }

        // -1, если объект не выбран
        public int ProjectOwnerObjId => projectBox.SelectedItem is KeyValuePair<int, string> project ? project.Key : -1;
        public int BuildingOwnerObjId => buildingBox.SelectedItem is KeyValuePair<int, string> building ? building.Key : -1;
        // пустая строка, если сетка не выбрана
        public string CoordGridName => gridBox.SelectedItem as string ?? "";
        public bool PublishElementTree => elementTreeBox.Checked;
        public bool PublishInLandSurface => landSurfaceBox.Checked;
    }
}
