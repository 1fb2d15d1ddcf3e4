using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the jobs rest on, each group through a whole publication.
    /// </summary>
    public class RuleTests : PluginRun
    {
        [Theory]
        [InlineData("Meters", 1000)]
        [InlineData("Centimeters", 10)]
        [InlineData("Millimeters", 1)]
        public void MeshIsScaledPlacedColouredAndTwoSided(string units, int scale)
        {
            Database("<grid name='Сетка'>1 0 0 0 0 1 0 0 0 0 1 0 0 0 500 1</grid>");
            Start(new[] { Login, Options("gridBox") }, Document(units,
                "<item name='Стена' color='0.5 1 0' transparency='0.4'>" +
                "<fragment matrix='0 1 0 0 -1 0 0 0 0 0 1 0 2 0 0 1'><triangles>1 0 0 0 1 0 0 0 1</triangles></fragment>" +
                "<fragment><lines>0 0 0 1 0 0</lines></fragment>" +
                "<item name='Проём'>" + Triangle + "</item></item>"));

            XElement mesh = Objects("NavisworksModel").Single().Elements("mesh").Single();
            // the corners in the order 3, 2, 1: turned about z, moved 2 along x, scaled, then raised by the grid
            Assert.Equal(string.Join(" ", new[] { 2 * scale, 0, scale + 500, scale, 0, 500, 2 * scale, scale, 500 }), (string)mesh.Element("vertices"));
            Assert.Equal("0 1 2 2 1 0", (string)mesh.Element("triangles"));
            Assert.Equal("0 0", (string)mesh.Element("materialIndex"));
            XElement material = mesh.Element("material");
            Assert.Equal(new[] { 127, 255, 0, 76 }, new[] { "r", "g", "b", "a" }.Select(c => (int)material.Attribute(c)));
        }

        [Fact]
        public void OnlyVisibleTrianglesAloneOrWithLinesOrSnapPointsAreCollected()
        {
            Start(new[] { Login, Options() }, Document("Meters",
                "<item name='Скрытый' hidden='true'>" + Triangle + "</item>" +
                "<item name='Точки'><fragment><points>0 0 0</points></fragment></item>" +
                "<item name='Смесь'><fragment><triangles>0 0 0 1 0 0 0 1 0</triangles><points>0 0 0</points></fragment>" +
                "<item name='Вложенный'>" + Triangle + "</item></item>" +
                "<item name='Снап'><fragment><triangles>0 0 0 1 0 0 0 1 0</triangles><snapPoints>0 0 0</snapPoints></fragment></item>" +
                "<item name='Линии'><fragment><triangles>0 0 0 1 0 0 0 1 0</triangles><lines>0 0 0 1 0 0</lines></fragment></item>" +
                "<item name='Группа'><item name='Деталь'>" + Triangle + "</item></item>"));

            Assert.Equal(new[] { "Вложенный", "Снап", "Линии", "Деталь" }, Names(Objects("NavisworksModel")));
        }

        [Fact]
        public void PropertiesFollowTheCategoryColonLengthAndNameRules()
        {
            string exact = new string('x', 440), over = new string('y', 441);
            string category = "<category name='Custom' displayName='Данные'>" +
                "<property name='Code' displayName='Код' value='A:B'/>" +
                "<property name='Code2' displayName='КОД' value='другой'/>" +
                "<property name='Exact' displayName='Предел' value='" + exact + "'/>" +
                "<property name='Over' displayName='Описание' value='" + over + "'/>" +
                "<property name='Empty' displayName='Пусто'/></category>";
            Start(new[] { Login, Options() }, Document("Meters",
                "<item name='Стена'><category name='LcOaNode' displayName='Элемент'><property name='LcOaNodeName' displayName='Имя' value='Стена'/></category>" +
                category + Triangle + "</item><item name='Плита'>" + category + Triangle + "</item>"));

            XElement wall = Objects("NavisworksModel")[0];
            Assert.Equal(new[] { "Код-Данные", "Предел-Данные", "Описание-Данные" }, Names(wall.Elements("param")));
            Assert.Equal("A:B", Param(wall, "Код-Данные"));
            Assert.Equal(exact, Param(wall, "Предел-Данные"));
            Assert.Equal("", Param(wall, "Описание-Данные"));
            Assert.Equal(over, Param(wall, "Описание-Данные", "description"));
            Assert.Equal(new[] { "Код-Данные", "Предел-Данные", "Описание-Данные" }, Names(XElement.Load(DatabaseFile).Elements("paramdef")));
        }
    }
}
