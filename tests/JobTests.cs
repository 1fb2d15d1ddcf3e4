using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test for each job, started through the host program.
    /// </summary>
    public class JobTests : PluginRun
    {
        [Fact]
        public void StartShowsTheCommandAndPublishes()
        {
            Start(new[] { Login, Options() }, Document("Meters", "<item name='Стена'>" + Triangle + "</item>"));

            Assert.StartsWith("Convert To CadLib", Output);
            Assert.StartsWith("Публикация завершена", Messages.Single());
            Assert.Equal(new[] { "Стена" }, Names(Objects("NavisworksModel")));
        }

        [Fact]
        public void GuardsPublishNothing()
        {
            Start(new Action<Form>[0]);
            Assert.Equal(new[] { "Документ не открыт" }, Messages);

            Start(new Action<Form>[0], WriteDocument(""));
            Assert.Equal(new[] { "Документ не содержит моделей" }, Messages);

            string document = Document("Meters", "<item name='Стена'>" + Triangle + "</item>");
            Start(new[] { Cancel }, document);
            Assert.False(File.Exists(DatabaseFile));

            Start(new[] { Login, Cancel }, document);
            Assert.Empty(XElement.Load(DatabaseFile).Elements("object"));
        }

        [Fact]
        public void WholeModelIsPublishedUnderTheChosenBuilding()
        {
            Database(ProjectAndBuilding);
            Start(new[] { Login, Options("projectBox", "buildingBox") }, Document("Meters",
                "<item name='Корпус'><item name='Стена'><category name='Material' displayName='Материал'>" +
                "<property name='Name' displayName='Имя' value='Бетон'/></category>" + Triangle + "</item>" +
                "<item name='Плита'>" + Triangle + "</item></item>"));

            var published = Objects("NavisworksModel");
            Assert.Equal(new[] { "Стена", "Плита" }, Names(published));
            Assert.All(published, o =>
            {
                Assert.Equal(2, (int)o.Attribute("owner"));
                Assert.Equal(1, (int)o.Attribute("project"));
                Assert.Single(o.Elements("mesh"));
            });
            Assert.Equal("Бетон", Param(published[0], "Имя-Материал"));
            XElement definition = XElement.Load(DatabaseFile).Elements("paramdef").Single();
            Assert.Equal("Имя-Материал", (string)definition.Attribute("name"));
            Assert.Equal("Материал", (string)definition.Element("category"));
        }

        [Fact]
        public void ElementTreeOwnsThePublishedObjects()
        {
            Database(ProjectAndBuilding);
            Start(new[] { Login, Options("buildingBox", "elementTreeBox") }, Document("Meters",
                "<item name='Корпус'><category name='Custom' displayName='Данные'><property name='Stage' displayName='Очередь' value='1'/></category>" +
                "<item name='Этаж'><item name='Стена'>" + Triangle + "</item></item>" +
                "<item name='Кровля'>" + Triangle + "</item></item>"));

            var structure = Objects("structure_data").ToDictionary(o => (string)o.Attribute("name"));
            Assert.Equal(new[] { "Модель", "Корпус", "Этаж" }, structure.Keys);
            Assert.Equal("1. Структура", Param(structure["Модель"], "PROJECT_CUSTOM_H_LEVEL"));
            Assert.Equal("2. Папка", Param(structure["Этаж"], "PROJECT_CUSTOM_H_LEVEL"));
            Assert.Equal("1", Param(structure["Корпус"], "Очередь-Данные"));
            Assert.Equal(2, (int)structure["Модель"].Attribute("owner"));
            var owners = Objects("NavisworksModel").ToDictionary(o => (string)o.Attribute("name"), o => (int)o.Attribute("owner"));
            Assert.Equal((int)structure["Этаж"].Attribute("id"), owners["Стена"]);
            Assert.Equal((int)structure["Корпус"].Attribute("id"), owners["Кровля"]);
        }

        [Fact]
        public void SelectionIsPublishedInOrderWithItsParentsProperties()
        {
            Start(new[] { Login, Options() }, Document("Meters",
                "<item name='Корпус'><category name='Custom' displayName='Данные'><property name='Stage' displayName='Очередь' value='1'/></category>" +
                "<item name='Стена'>" + Triangle + "</item><item name='Плита'>" + Triangle + "</item></item>"), "Плита", "Стена");

            var published = Objects("NavisworksModel");
            Assert.Equal(new[] { "Плита", "Стена" }, Names(published));
            Assert.All(published, o => Assert.Equal("1", Param(o, "Очередь")));
        }

        [Fact]
        public void LandSurfaceSharesPointsAndPacksTheColour()
        {
            string document = Document("Millimeters", "<item name='Рельеф'>" +
                "<item name='Участок 1' color='1 0.5 0'><fragment><triangles>0 0 0 10 0 0 10 10 1  0 0 0 10 10 1 0 10 1</triangles></fragment></item>" +
                "<item name='Участок 2'>" + Triangle + "</item></item>");

            Start(new[] { Login, Options("landSurfaceBox") }, document);
            Assert.Equal(new[] { "Укажите элементы для публикации в \"Поверхности\"" }, Messages);
            Assert.Empty(XElement.Load(DatabaseFile).Elements("object"));

            Start(new[] { Login, Options("landSurfaceBox") }, document, "Рельеф");
            var surface = Objects("LandSurface");
            Assert.Equal(new[] { "Рельеф", "Участок 1", "Участок 2" }, Names(surface));
            Assert.All(surface.Skip(1), o => Assert.Equal((int)surface[0].Attribute("id"), (int)o.Attribute("owner")));
            Assert.All(surface, o => Assert.Equal("Surface", Param(o, "SYS_CATEGORY_GROUP", "description")));
            XElement land = surface[1].Element("land");
            Assert.Equal("0 0 0 10 0 0 10 10 1 0 10 1", (string)land.Element("points"));
            Assert.Equal("0 1 2 0 2 3", (string)land.Element("triangles"));
            Assert.Equal(0xFF7F00, (int)land.Attribute("color"));
            Assert.NotNull(surface[2].Element("land"));
        }
    }
}
