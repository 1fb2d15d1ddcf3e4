using System;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using ModelStudio.Graphics3D;
using Autodesk.Navisworks.Api.Interop.ComApi;
using CADLibKernel;
using ComApi = Autodesk.Navisworks.Api.ComApi.ComApiBridge;

namespace NavisToCadLib
{
    /// <summary>
    /// The identifier and display name are what the viewer uses to register and show this command.
    /// </summary>
    [PluginAttribute("NavisToCadLib.NavisToCadLib",
        "ADSK",
        ToolTip = "First Plugin",
        DisplayName = "Convert To CadLib")]
    public class NavisToCadLib : AddInPlugin
    {
        //related to dll handler
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Native licence functions, resolved from mstudioUI when they are first called.
        /// </summary>
        [DllImport("mstudioUI", CharSet = CharSet.Ansi)]
        static extern int lcAdd(string MainFeature, string Product, string App, string AppMask,
    string Ver, string VerMask, ushort LicenseFlag);

        [DllImport("mstudioUI", CharSet = CharSet.Ansi)]
        static extern int lcCheck(IntPtr WndMain);


        public override int Execute(params string[] parameters)
        {
            String MainFeature = "VIEWER";

            String PublicKeyPIPEngineer = "u?y,y{;r^_6@;fx]bdqPG^Pvhywsl|oFCN@lUCijBXjMmUtI@cIJPvMXF|m}tKbL_r{S";
            String PublicKeyPIPModeler = "#zbh-9fe2_,8*=-(2GfgdPmcbYdPYWINsBd]wmPBF}w~}uLO_vZGvzrjDLe[iTyiimZDDtM}x";
            String Product = null;
            String App = PublicKeyPIPEngineer;
            String AppMask = "6~=`09d$7:A%IFKlSQHgsh`DXO@A_DYwp~w]az[R{oRy_a@qsW|~gE|mvMZKLyV~hRJj";
            String Ver = "fdn";
            String VerMask = "WJ^";

            UInt16 LicenseFlag = 0;
            int ReturnCode;
            // Two product entries are registered before the check: the first with flag 0, the
            // second with flag 1.
            ReturnCode = lcAdd(MainFeature, Product, App, AppMask, Ver, VerMask, LicenseFlag);
            App = PublicKeyPIPModeler;
            AppMask = "`;&$d{93[:[]Xb~]P4FUVf^RUh]`jbpzA{UmDX`{qMCONG{whBjuNN@_}tTn[dJ[_Uj||GmLA";
            Ver = "Yo^";
            VerMask = "hAn";
            LicenseFlag = 1;
            ReturnCode = lcAdd(MainFeature, Product, App, AppMask, Ver, VerMask, LicenseFlag);
            // The return codes are not checked, so execution carries on whatever the licence check
            // returns.
            ReturnCode = lcCheck(Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle);
            
            Autodesk.Navisworks.Api.Document ndwgData;
            // Sets the working directory to the plugin folder, so native libraries and files given
            // by relative path are found there.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            ndwgData = Autodesk.Navisworks.Api.Application.ActiveDocument; // Получение активного документа Navisworks


            if (ndwgData == null) // если документ не открыт - выход
            {
                MessageBox.Show("Документ не открыт");
                return 0;
            }

            if (ndwgData.Models.Count == 0) // если в документе нет моделей - выход
            {
                MessageBox.Show("Документ не содержит моделей");
                return 0;
            }

            NwConverter converter = new NwConverter(); // Создание класса для конвертации

            // These values are filled by the login dialog through ref, and then passed to both the
            // database and the converter.
            string user = "", dbname = "", pass = "", dbpath = ""; //сведения для подключения к БД
            

            if (!mstManagedAPI.mstUI.ShowLoginDlg(Autodesk.Navisworks.Api.Application.Gui.MainWindow.Handle, ref dbpath, ref dbname, ref user, ref pass)) //вывод окна выбора БД
            {
                return 0;
            }

            mstManagedAPI.LibDatabase db = new mstManagedAPI.LibDatabase();

            // This connection is used only by the options dialog; it is closed whichever button is
            // pressed, and the converter opens its own connection in Init.
            db.Connect(dbpath, dbname, user, pass, false); //Подключение к БД

            PubOptsDlg PubOpts = new PubOptsDlg(db); //Окно общих опций публикации

            if (PubOpts.ShowDialog() == DialogResult.Cancel) //Вывод окна и обработка результата
            {
                db.Disconnect(); // если была нажата кнопка "Отмена" - отключение от базы данных и выход
                return 0;
            }
            db.Disconnect(); // иначе отключение от базы данных и продолжение

            DateTime startTime = DateTime.Now ; // Время запуска публикации
            ProgressForm progressForm = new ProgressForm(); // Создание окна хода выполнения программы
            // The maximum is set only on the model path; the surface path passes the form to
            // PublishLandSurfaces.
            progressForm.progressBar.Minimum = 0;
            progressForm.progressBar.Step = 1;
            
            //Сведения для подключения к базе данных и опции публикации
           
            converter.Init(dbpath, dbname, user, pass, PubOpts.CoordGridName); // Подключение к БД, создание нового проекта
            // Only the first model of the document is published in both branches; other models are
            // ignored.
            if (PubOpts.PublishInLandSurface == false)
            {
                converter.Publisher.BuildingOwnerObjId = PubOpts.BuildingOwnerObjId; //сведения о владельце проекта-родителя, куда выполняется публикация
                converter.Publisher.ProjectOwnerObjId = PubOpts.ProjectOwnerObjId; //сведения о владельце проекта
                if (ndwgData.CurrentSelection.SelectedItems.Count == 0)
                {
                    converter.BeginPublication(ndwgData.Models[0], null); // если не выделено элементов, то публикуется вся модель
                }
                else
                {
                    converter.BeginPublication(ndwgData.Models[0], ndwgData.CurrentSelection.SelectedItems); // иначе только выделенные элементы

                    // Set after BeginPublication, so BeginPublication runs while the flag still
                    // holds its earlier value.
                    converter.PublishWholeModel = false;

                }
                progressForm.progressBar.Maximum = converter.NumOfModelIems; // количество объектов в выделенных объектах
                progressForm.Show(); // вывод окна хода выполнение публикации
                progressForm.Refresh(); // обновление хода выполнения

                // This must be set before the branch below, which reads it to decide whether to
                // build the element tree.
                if (PubOpts.PublishElementTree == true)
                {
                    converter.PublishElementTree = true;
                }
                else
                {
                    converter.PublishElementTree = false; // Сведения о публикации древовидной структуры
                }

                if (ndwgData.CurrentSelection.SelectedItems.Count == 0) // в случае публикации всей модели
                {

                    if (converter.PublishElementTree == true)
                    {
                        converter.CreateCustomHierarchy(ndwgData.Models[0].RootItem, progressForm.progressBar); // построение дерева элементов
                    }

                    converter.PublishModel(progressForm.progressBar, 0); // публикация всей модели
                }
                else // при публикации выделенных объектов
                {
                    // The index i is passed along so that each selected item is published in the
                    // order of the selection.
                    var enumerator = ndwgData.CurrentSelection.SelectedItems.GetEnumerator();
                    enumerator.Reset();
                    int i = 0;
                    while (enumerator.MoveNext()) // цикл по выделенным объектам
                    {
                        ModelItem item = enumerator.Current;
                        if (converter.PublishElementTree == true)
                        {
                            converter.CreateCustomHierarchy(item, progressForm.progressBar); // построение дерева элементов
                        }
                        converter.PublishModel(progressForm.progressBar, i); // публикация объекта
                        i++;
                    }
                }
                converter.CommitPublication(); // выполнение транзакции

            }
            else //публикация "огибающей" для модели
            {
                // When the surface cannot be started, the converter disconnects and returns
                // without committing.
                if (converter.BeginSurfacePublication(ndwgData.Models[0], ndwgData.CurrentSelection.SelectedItems) == false)
                {
                    
                    converter.DeInit(); // отключение от БД
                    return 0;
                }
                converter.CreateLandSurfaces(ndwgData.CurrentSelection.SelectedItems); // построение "огибающей" для модели

                converter.PublishLandSurfaces(progressForm); // публикация "огибающей"
                converter.CommitPublication(); // выполнение транзакции
            }
            // Runs on both paths, after the commit; no finally block protects it, so an exception
            // leaves the connection open.
            converter.DeInit(); // отключение от БД
            progressForm.Close(); // закрытие окна состояния
            DateTime endTime = DateTime.Now; // время завершения публикации
            MessageBox.Show("Публикация завершена" + "\nНачало публикации: " + startTime.TimeOfDay.ToString() + "\nКонец публикации: " + endTime.TimeOfDay.ToString());

            return 0;
        }

        /// <summary>
        /// Loads the managed and native libraries from the plugin folder by full path; it shows
        /// message boxes while doing so.
        /// </summary>
        private void LoadDlls()
        {
            // Загрузка необходимых библиотек

            String strPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            MessageBox.Show("LoadDlls method");

            Assembly CadlibControls = Assembly.LoadFile(strPath + "\\CADLibControls.dll");//загрузка CADLibControls.DLL
            Assembly CADLibKernel_XmlSerializers = Assembly.LoadFile(strPath + "\\CADLibKernel.XmlSerializers.dll");//загрузка CADLibKernel.XmlSerializers.DLL
            Assembly CadLibSqlProcs = Assembly.LoadFile(strPath + "\\CadLibSqlProcs.dll");//загрузка cadlibsqlprocs.DLL
            Assembly CADLibWorkMgmt = Assembly.LoadFile(strPath + "\\CADLibWorkMgmt.dll");//загрузка CadLibWorkMgmt.DLL
            Assembly CromControls = Assembly.LoadFile(strPath + "\\Crom.Controls.dll");//загрузка Crom.Controls.DLL
            Assembly CSAppServices = Assembly.LoadFile(strPath + "\\CSAppServices.dll");//загрузка CSAppServices.DLL
            Assembly CSViewModels = Assembly.LoadFile(strPath + "\\CSViewModels.dll");//загрузка CSViewModels.DLL
            Assembly Dependency = Assembly.LoadFile(strPath + "\\Dependency.dll");//загрузка Dependency.DLL
            Assembly DependencyCollections = Assembly.LoadFile(strPath + "\\DependencyCollections.dll");//загрузка DependencyCollections.DLL
            Assembly FLib = Assembly.LoadFile(strPath + "\\FLib.dll");//загрузка FLib.DLL
            Assembly Gantt = Assembly.LoadFile(strPath + "\\Gantt.dll");//загрузка Gantt.DLL
            Assembly Ionic_Zip = Assembly.LoadFile(strPath + "\\Ionic.Zip.dll");//загрузка Ionic.Zip.DLL
            Assembly NAlgorithms = Assembly.LoadFile(strPath + "\\NAlgorithms.dll");//загрузка NAlgorithms.DLL
            Assembly NApp = Assembly.LoadFile(strPath + "\\NApp.dll");//загрузка NApp.DLL
            Assembly NBuild = Assembly.LoadFile(strPath + "\\NBuild.dll");//загрузка NBuild.DLL
            Assembly NExtensions = Assembly.LoadFile(strPath + "\\NExtensions.dll");//загрузка NExtensions.DLL
            Assembly Npgsql = Assembly.LoadFile(strPath + "\\Npgsql.dll");//загрузка Npgsql.DLL
            MessageBox.Show(Assembly.LoadFile(strPath + "\\CADLibKernel.dll").FullName);//загрузка CADLibKernel.DLL
            MessageBox.Show(Assembly.LoadFile(strPath + "\\CSProject3D.dll").FullName);//загрузка CSProject3D.DLL
            MessageBox.Show(Assembly.LoadFile(strPath + "\\mstManagedAPI.dll").FullName);//загрузка mstManagedAPI.DLL
            MessageBox.Show(Assembly.LoadFile(strPath + "\\MsDbPublisher.dll").FullName);//загрузка MsDbPublisher.DLL
            // The native libraries are loaded by full path before any DllImport call resolves them
            // by name.
            LoadLibrary(strPath + "\\mstudioData.dll"); // загрузка mstudioData.DLL
            LoadLibrary(strPath + "\\mstudioUI.dll"); // загрузка mstudioUI.DLL
            LoadLibrary(strPath + "\\mstudioDB.dll"); // загрузка mstudioDB.DLL
            LoadLibrary(strPath + "\\mstStructureDataHierarchyBase.dll"); // загрузка mstStructureDataHierarchyBase.DLL
            LoadLibrary(strPath + "\\mstProjectBuildingHierarchy.dll"); // загрузка mstProjectBuildingHierarchy.DLL
            LoadLibrary(strPath + "\\mstProjectStructureHierarchy.dll"); // загрузка mstProjectStructureHierarchy.DLL
            LoadLibrary(strPath + "\\mstCoreLoader.dll"); // загрузка mstCoreLoader.DLL
            
            
        }
    }
}
