/*
 * Moves a Navisworks model into a database through two connections that Init opens: MSDbPublisher
 * publishes elements, graphics and land surfaces, and CAD3DLibrary registers a parameter
 * definition for each property that is copied. For model publishing, BeginPublication gathers
 * items with triangle geometry into m_ModelItems and sets the unit scale. CreateCustomHierarchy
 * publishes a tree of the geometry-free upper levels and records the expected object id of each
 * node in m_PublishedItemsParIDs. PublishModel then publishes one list's items, hanging each under
 * its recorded node or nearest recorded ancestor when PublishElementTree is set, and
 * CommitPublication finishes. Surfaces go through BeginSurfacePublication, CreateLandSurfaces and
 * PublishLandSurfaces in that order, over the children of the first selected item. The counters in
 * the fields are shared by all these calls, so the order of calls matters, and DeInit closes both
 * connections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using CADLibKernel;
using CSAppServices;
using MSDbPublish;

namespace NavisToCadLib
{
    class NwConverter
    {
        /// <summary>
        /// Created in Init and scaled in BeginPublication. Its Build fills MeshList, which maps
        /// each mesh to the matrix applied when that mesh is published.
        /// </summary>
        private GeometryObjectBuilder         m_GeomBuilder;
        /// <summary>
        /// Created anew by each BeginSurfacePublication. It gathers land points and surfaces over
        /// one list of items until Clear is called.
        /// </summary>
        private LandSurfaceGeomBuilder        m_GeomSurfaceBuilder;
        private int                           m_UserId = -1;
        /// <summary>
        /// Expected publisher object id of the next structure element. CreateCustomHierarchy starts
        /// it at GetCurrentPubObjID and adds one per element in depth-first order. The recorded ids
        /// match only if PublishElement numbers the tree's elements consecutively in that same
        /// order.
        /// </summary>
        private int                           m_CurPubObjId = -1;
        private int                           m_LandId = -1;
        /// <summary>
        /// One inner list per selected item, or a single list for the whole model. GetModelItems
        /// fills them, and PublishModel and PublishLandSurfaces read them by index.
        /// </summary>
        public List<List<ModelItem>>          m_ModelItems;
        public MSDbPublisher                  Publisher { get; set; }
        /// <summary>
        /// Local Id given to every CSElement built here, both structure nodes and published items.
        /// Init resets it to 0.
        /// </summary>
        private int                           m_PubCounter;

        /// <summary>
        /// Maps a ModelItem's GetHashCode to the object id expected for its structure element.
        /// PublishModelItem uses it to find the owner of each item.
        /// </summary>
        private Dictionary<int, int>          m_PublishedItemsParIDs;

        /// <summary>
        /// Second connection, opened next to the publisher and used only to register parameter
        /// definitions.
        /// </summary>
        private CSProject3D.CAD3DLibrary      m_DB;

        /// <summary>
        /// Number of nodes GetModelItems has visited, counting collected items too. It widens the
        /// progress bar and the publication count.
        /// </summary>
        private int                           m_HierarchyElsCount;

        /// <summary>
        /// When true, each item is published under its structure node. When this and
        /// PublishWholeModel are both false, the parent's properties are copied onto each item
        /// instead.
        /// </summary>
        public bool                           PublishElementTree;
        public bool                           PublishWholeModel = true;
        /// <summary>
        /// Sum of the sizes of all lists in m_ModelItems, added up with += by BeginPublication.
        /// </summary>
        public int                            NumOfModelIems;

        /// <summary>
        /// Creation and filling of the hierarchy custom structure
        /// </summary>
        /// <param name="rootItem">First element in hierarchy</param>
        /// <param name="prBar">ProgressBar</param>
        public void CreateCustomHierarchy(ModelItem rootItem, ProgressBar prBar)
        {
            var csElement = new CSElement();

            // A root without a display name falls back to a fixed placeholder name.
            if (rootItem.DisplayName != null)
                csElement.Name = rootItem.DisplayName;
            else
                csElement.Name = "Объект";

            csElement.Id = m_PubCounter;
            m_PubCounter++;
            // The root is mapped to the next id the publisher will give. The counter is then
            // advanced so that FillCustomHierarchy's children take the ids that follow.
            m_CurPubObjId = Publisher.GetCurrentPubObjID();
            m_PublishedItemsParIDs.Add(rootItem.GetHashCode(), m_CurPubObjId);
            m_CurPubObjId++;
            // Adds the count made by GetModelItems, so BeginPublication must run first or nothing
            // is added to the range.
            prBar.Maximum += m_HierarchyElsCount;

            // Раздел [Структуры]
            csElement.AddParameter("SYS_CATEGORY_GROUP", "Структуры", "Группа данных", "StructuresHierarchy");
            // The root gets level "1. Структура", while every node below it gets "2. Папка".
            csElement.AddParameter("PROJECT_CUSTOM_H_LEVEL", "1. Структура", "Уровень иерархии", ""); // 2
            csElement.AddParameter("USER_ACCESS_GROUPS", "", "", ""); // 3
            prBar.PerformStep();

            // The whole subtree is built before the single PublishElement call below, which sends
            // the root and all its children at once.
            FillCustomHierarchy(rootItem, csElement, prBar);

            Publisher.PublishElement(csElement, "structure_data", 1);
        }

        public void FillCustomHierarchy(ModelItem rootItem, CSElement rootCsEl, ProgressBar prBar)
        {
            foreach (ModelItem item in rootItem.Children)
            {
                // Returning here, rather than skipping, ends the walk over this parent's remaining
                // children too. A geometry child therefore cuts off every sibling that comes after
                // it.
                if (item.HasGeometry)
                    return; // продолжение присутствует только по иерархии без геометрии
                // Keys are the uppercased display name plus "-" and the category display name. For
                // example, "Width" and "WIDTH" in one category keep only the first one seen on
                // this element.
                List<string> addedParamNames = new List<string>();
                // A child with a null or empty name is left out together with its whole subtree,
                // since the recursion call is inside this block.
                if (item.DisplayName != null && item.DisplayName != "")
                {
                    string             itemName = "";
                    if (item.DisplayName != null)
                        itemName = item.DisplayName;
                    var childCsEl = rootCsEl.AddChild(itemName);

                    childCsEl.Id = m_PubCounter;
                    m_PubCounter++;

                    // If a hash code is already mapped, the first mapping is kept. The counter
                    // still advances, so later ids stay in step with the tree order.
                    if (!m_PublishedItemsParIDs.ContainsKey(item.GetHashCode()))
                        m_PublishedItemsParIDs.Add(item.GetHashCode(), m_CurPubObjId);
                    m_CurPubObjId++;

                    // Раздел [Структуры]
                    childCsEl.AddParameter("SYS_CATEGORY_GROUP", "Структуры", "Группа данных", "StructuresHierarchy");
                    childCsEl.AddParameter("PROJECT_CUSTOM_H_LEVEL", "2. Папка", "Уровень иерархии", ""); // 2
                    childCsEl.AddParameter("USER_ACCESS_GROUPS", "", "", ""); // 3

                    foreach (PropertyCategory property in item.PropertyCategories)
                    {
                        // The test is on the category's internal Name, not its DisplayName.
                        if (property.Name.Contains("LcO"))
                            continue;
                        foreach (DataProperty dataProperty in property.Properties)
                        {
                            // Properties with a null name or value are dropped before anything is
                            // registered.
                            if (dataProperty.Name == null || dataProperty.Value == null)
                                continue;

                            if (addedParamNames.Contains(dataProperty.DisplayName.ToUpper() + "-" + property.DisplayName))
                                continue;

                                // Everything up to and including the first colon is cut off:
                                // "abc:def" becomes "def" and "a:b:c" becomes "b:c". With no
                                // colon, IndexOf gives -1, so Remove(0, 0) leaves the text as it
                                // is.
                                string value = dataProperty.Value.ToString();
                                int cutIndex = value.IndexOf(":");
                                value = value.Remove(0, cutIndex + 1);

                                // регистрация параметров
                                CLibParamDefInfo paramDefInfo = new CLibParamDefInfo();
                                CLibParamCategoryInfo cat = new CLibParamCategoryInfo();
                                cat.mstrName = property.DisplayName;
                                paramDefInfo.mstrName = dataProperty.DisplayName + "-" + property.DisplayName;
                                paramDefInfo.mstrCaption = dataProperty.DisplayName;
                                paramDefInfo.midType = 1;
                                paramDefInfo.mCategories = new List<CLibParamCategoryInfo>();
                                paramDefInfo.mCategories.Add(cat);
                                m_DB.CreateParamDef(paramDefInfo);

                                // Values up to 440 characters go in the value slot, with the
                                // element name as the last argument. A 441-character value is
                                // stored as "", with the full text moved to the last argument.
                                if (value.Length <= 440)
                                    childCsEl.AddParameter(dataProperty.DisplayName + "-" + property.DisplayName,
                                        value, dataProperty.DisplayName, childCsEl.Name);
                                else
                                    childCsEl.AddParameter(dataProperty.DisplayName + "-" + property.DisplayName,
                                        "", dataProperty.DisplayName, value);
                            addedParamNames.Add(dataProperty.DisplayName.ToUpper() + "-" + property.DisplayName);

                        }
                        // The progress bar moves one step per property category, not per node.
                        prBar.PerformStep();
                    }

                    // The recursion runs right after this child is mapped, so ids follow
                    // depth-first preorder, as m_CurPubObjId expects.
                    FillCustomHierarchy(item, childCsEl, prBar);
                }
            }
        }

        /// <summary>
        /// Подключение к базе данных и инициализация необходимых объектов
        /// </summary>
        /// <param name="ServerName">Имя сервера базы данных</param>
        /// <param name="DBName">Имя базы данных на сервере</param>
        /// <param name="UserName">Имя пользователя на сервере</param>
        /// <param name="Password">Пароль пользователя на сервере</param>
        /// <param name="CoordGridName">Имя координатной сетки для публикации</param>
        public void Init(string ServerName, string DBName, string UserName, string Password, string CoordGridName)
        {
            try
            {
                // The publisher's own connection is opened first. Its result is kept in m_UserId.
                Publisher = new MSDbPublisher();

                m_GeomBuilder = new GeometryObjectBuilder();

                m_ModelItems = new List<List<ModelItem>>();

                m_UserId = Publisher.Connect(ServerName, DBName,
                                                              UserName, Password, DBPlatform.SQLServer, CoordGridName);

                // Each Init starts the element numbering and the parent-id map from scratch.
                m_PubCounter = 0;

                m_PublishedItemsParIDs = new Dictionary<int, int>();

                m_DB = new CSProject3D.CAD3DLibrary();

                DbConnectParameters connectParameters = null;

                // Only when both the user name and the password are empty is operating-system
                // authentication used. If just one is empty, DBMS authentication is used with that
                // empty string.
                if (UserName == "" && Password == "")
                {
                     connectParameters = DbConnectParameters.CreateWithOSAuth(true,
                        LightweightDataAccess.EServerType.Microsoft_SQL, new FLib.Str(ServerName), new FLib.Str(DBName));
                    
                    connectParameters.UseMinimumDbVersion = true;
                    
                }
                else
                {
                     connectParameters = DbConnectParameters.CreateWithDbmsAuth(true,
                        LightweightDataAccess.EServerType.Microsoft_SQL, new FLib.Str(ServerName), new FLib.Str(DBName),
                        new FLib.Str(UserName), new FLib.Str(Password));
                    
                    connectParameters.UseMinimumDbVersion = true;
                    
                }
                m_DB.Connect(connectParameters);

            }
            catch (Exception ex)
            {
                // A connection failure is shown to the user and passed on, so that nothing is
                // published through fields that were left null.
                MessageBox.Show(ex.Message);
                throw;
            }
        }
        /// <summary>
        /// Needs a successful Init. The library connection is closed first, then the publisher's.
        /// </summary>
        public void DeInit()
        {
            m_DB.Disconnect(true, true);
            Publisher.Disconnect();
        }

        /// <summary>
        /// Предварительные проверки, которые производятся до публикации в Navisworks
        /// </summary>
        /// <param name="Model">Модель Navisworks</param>
        /// <param name="selectedEls">Выбранные элементы для публикации. Если не выбирать - будет опубликована вся модель</param>
        public bool BeginPublication(Model Model, ModelItemCollection selectedEls)
        {
            // With no selection, a single list covers the whole tree from the root. Otherwise each
            // selected item gets its own list, whose index is its position in the enumeration and
            // is the listIndex PublishModel takes.
            if (selectedEls == null)
            {
                m_ModelItems.Add(new List<ModelItem>());
                GetModelItems(Model.RootItem, 0);
            }
            else
            {
                var Iter = selectedEls.GetEnumerator();
                Iter.Reset();
                int listIndex = 0;
                while (Iter.MoveNext())
                {
                    ModelItem item = Iter.Current;
                    m_ModelItems.Add(new List<ModelItem>());
                    GetModelItems(item, listIndex);
                    listIndex++;
                }
            }

            // Adds the size of every list now held to NumOfModelIems, which is never reset in this
            // method.
            for (int i = 0; i < m_ModelItems.Count; i++)
            {
                NumOfModelIems += m_ModelItems[i].Count;
            }

            // Each factor is millimetres per model unit. Any other unit, millimetres included,
            // leaves DimMultiplicator as it was.
            Autodesk.Navisworks.Api.Units units = Model.Units;

            if (units == Autodesk.Navisworks.Api.Units.Meters)
                m_GeomBuilder.DimMultiplicator = 1000f;
            if (units == Autodesk.Navisworks.Api.Units.Centimeters)
                m_GeomBuilder.DimMultiplicator = 10f;
            if (units == Autodesk.Navisworks.Api.Units.Feet)
                m_GeomBuilder.DimMultiplicator = 304.8f;
            if (units == Autodesk.Navisworks.Api.Units.Inches)
                m_GeomBuilder.DimMultiplicator = 25.4f;
            if (units == Autodesk.Navisworks.Api.Units.Kilometers)
                m_GeomBuilder.DimMultiplicator = 1000 * 1000f;

            // Example: a root with two collectable children gives 3 visited nodes and 2 items, so
            // BeginPublication is called with 5.
            return Publisher.BeginPublication(NumOfModelIems + m_HierarchyElsCount);
        }

        /// <summary>
        /// Фиксация всей публикации (Вызывается после остальных готовый заливок. В противном случае - ошибка записи в БД и в ряде случаев отмена всех зальок разом)
        /// </summary>
        public void CommitPublication()
        {
            Publisher.CommitPublication();
        }

        /// <summary>
        /// рекурсивный сбор всех моделек для заливки. Они должны иметь геометрию и нужный тип
        /// </summary>
        private void GetModelItems(ModelItem modelItem, int listIndex)
        {
            // Every visited node is counted, whether or not it is collected.
            m_HierarchyElsCount++;
            // A hidden item, or one without geometry, is not collected, but its children are still
            // searched.
            if (!modelItem.IsHidden && modelItem.HasGeometry)
            {
                // Only these exact flag sets qualify. For example, Lines alone or
                // Triangles|Lines|SnapPoints are not collected, so the search goes on into that
                // item's children.
                if (modelItem.Geometry.PrimitiveTypes == PrimitiveTypes.Triangles ||
                    modelItem.Geometry.PrimitiveTypes == (PrimitiveTypes.Triangles | PrimitiveTypes.Lines) ||
                    modelItem.Geometry.PrimitiveTypes == (PrimitiveTypes.Triangles | PrimitiveTypes.SnapPoints))
                {
                    m_ModelItems[listIndex].Add(modelItem);
                    // Children of a collected item are neither visited nor counted.
                    return;
                }
            }
            foreach (ModelItem item in modelItem.Children)
            {
                GetModelItems(item, listIndex);
            }
        }

        /// <summary>
        /// Публикация всех найденных в модели объектов
        /// </summary>
        public void PublishModel(ProgressBar prBar, int listIndex)
        {
            // listIndex must be a valid index into m_ModelItems. The progress bar moves one step
            // per item.
            for (int i = 0; i < m_ModelItems[listIndex].Count; i++) // идём по массиву Items для публикации
            {
                PublishModelItem(m_ModelItems[listIndex][i]);

                prBar.PerformStep();
                prBar.Parent.BringToFront();
            }
        }

        /// <summary>
        /// Публикация единичного объекта
        /// </summary>
        private void PublishModelItem(ModelItem modelItem)
        {
            var element = new CSElement();
            // The name falls back first to the parent's display name, then to "". Later, an empty
            // name is replaced by the base class name found among the properties.
            if (modelItem.DisplayName != null)
                element.Name = modelItem.DisplayName;
            else
                element.Name = modelItem.Parent.DisplayName;
            if (element.Name == null)
                element.Name = "";
            element.Id = m_PubCounter;
            m_PubCounter++;

            string         BaseClassName = "";
            List<string>   addedParamNames = new List<string>();

            foreach (PropertyCategory property in modelItem.PropertyCategories)
            {
                if (property.Name.Contains("LcO"))
                    continue;
                foreach (DataProperty dataProperty in property.Properties)
                {
                    if (dataProperty.Name == null || dataProperty.Value == null)
                        continue;
                    if (addedParamNames.Contains(dataProperty.DisplayName.ToUpper() + "-" + property.DisplayName))
                        continue;

                    string value = dataProperty.Value.ToString();
                    int cutIndex = value.IndexOf(":");
                    value = value.Remove(0, cutIndex + 1);
                    // The value is taken after the colon is cut off. It only serves as the
                    // fallback element name.
                    if (dataProperty.Name == "LcOaSceneBaseClassName")
                    {
                        BaseClassName = value;
                    }

                    // регистрация параметров
                    CLibParamDefInfo paramDefInfo = new CLibParamDefInfo();
                    CLibParamCategoryInfo cat = new CLibParamCategoryInfo();
                    cat.mstrName = property.DisplayName;
                    paramDefInfo.mstrName = dataProperty.DisplayName + "-" + property.DisplayName;
                    paramDefInfo.mstrCaption = dataProperty.DisplayName;
                    paramDefInfo.midType = 1;
                    paramDefInfo.mCategories = new List<CLibParamCategoryInfo>();
                    paramDefInfo.mCategories.Add(cat);
                    m_DB.CreateParamDef(paramDefInfo);

                    // Same 440-character split as in FillCustomHierarchy.
                    if (value.Length <= 440)
                        // максимально допустимый размер данных, что бы можно было записать в БД
                        element.AddParameter(dataProperty.DisplayName + "-" + property.DisplayName,
                            value, dataProperty.DisplayName, element.Name);
                    else element.AddParameter(dataProperty.DisplayName + "-" + property.DisplayName,
                        "", dataProperty.DisplayName, value);
                    addedParamNames.Add(dataProperty.DisplayName.ToUpper() + "-" + property.DisplayName);
                }
            }

            // Here the parent's properties are keyed by display name alone, with no category
            // suffix. Those keys never equal the "NAME-category" keys above, so a parent property
            // is skipped only when an earlier parent property had the same display name.
            if (!PublishElementTree && !PublishWholeModel)
            {
                foreach (PropertyCategory property in modelItem.Parent.PropertyCategories)
                {
                    if (property.Name.Contains("LcO"))
                        continue;
                    foreach (DataProperty dataProperty in property.Properties)
                    {
                        if (dataProperty.Name == null || dataProperty.Value == null)
                            continue;
                        if (addedParamNames.Contains(dataProperty.DisplayName.ToUpper()))
                            continue;

                        string value = dataProperty.Value.ToString();
                        int cutIndex = value.IndexOf(":");
                        value = value.Remove(0, cutIndex + 1);

                        // регистрация параметров
                        CLibParamDefInfo paramDefInfo = new CLibParamDefInfo();
                        CLibParamCategoryInfo cat = new CLibParamCategoryInfo();
                        cat.mstrName = property.DisplayName;
                        paramDefInfo.mstrName = dataProperty.DisplayName;
                        paramDefInfo.mstrCaption = dataProperty.DisplayName;
                        paramDefInfo.midType = 1;
                        paramDefInfo.mCategories = new List<CLibParamCategoryInfo>();
                        paramDefInfo.mCategories.Add(cat);
                        m_DB.CreateParamDef(paramDefInfo);

                        if (value.Length <= 440)
                            element.AddParameter(dataProperty.DisplayName, value, dataProperty.DisplayName, element.Name);
                        else
                            element.AddParameter(dataProperty.DisplayName, "", dataProperty.DisplayName, value);
                        addedParamNames.Add(dataProperty.DisplayName.ToUpper());
                    }
                }
            }

            // finding parent ids if we need to create the tree
            int aggLevelObjID = -1;
            // An item that is itself a key uses its own id. Otherwise the loop climbs parents
            // until one is mapped, so some ancestor must have gone through CreateCustomHierarchy
            // beforehand.
            if (PublishElementTree)
            {
                if (m_PublishedItemsParIDs.Keys.Contains(modelItem.GetHashCode()))
                    aggLevelObjID = m_PublishedItemsParIDs[modelItem.GetHashCode()];
                else
                {
                    var parent = modelItem;
                    while (true)
                    {
                        parent = parent.Parent;
                        if (m_PublishedItemsParIDs.Keys.Contains(parent.GetHashCode()))
                            break;
                    }

                    aggLevelObjID = m_PublishedItemsParIDs[parent.GetHashCode()];
                }
            }

            int pubObjId = -1;
            // publish first as new object
            if (PublishElementTree)
            {
                // Saves HierarchyOwnerObjId and restores it after publishing.
                int oldIdOwner = Publisher.HierarchyOwnerObjId;
                if (element.Name == "" || element.Name == null)
                    element.Name = BaseClassName;
                Publisher.HierarchyOwnerObjId = aggLevelObjID;
                // The returned id ties the graphics below to this element.
                pubObjId = Publisher.PublishElement(element, "NavisworksModel", 1);
                Publisher.HierarchyOwnerObjId = oldIdOwner;
            }
            else
            {
                if (element.Name == "" || element.Name == null)
                    element.Name = BaseClassName;
                pubObjId = Publisher.PublishElement(element, "NavisworksModel", 1);
            }

            // A single control point at the origin goes with every mesh. The publisher's current
            // transform is saved so it can be restored.
            var ctrlPoint = new List<ModelStudio.Graphics3D.CSVectorD3>(1);
            var point = new ModelStudio.Graphics3D.CSVectorD3(0, 0, 0);
            var curMat = Publisher.TrMat;
            ctrlPoint.Add(point);

            // Выдача геометрии
            m_GeomBuilder.Build(modelItem);

            for (int i = 0; i < m_GeomBuilder.MeshList.Keys.Count; i++)
            {
                var mesh = new List<ModelStudio.Graphics3D.CSMesh>(1);
                mesh.Add(m_GeomBuilder.MeshList.Keys.ElementAt(i));

                // The mesh's matrix is folded into the transform for one PublishGraphics call,
                // then reset to the saved transform. Without the reset, matrices would pile up
                // from one mesh to the next.
                Publisher.TrMat *= m_GeomBuilder.MeshList[m_GeomBuilder.MeshList.Keys.ElementAt(i)];
                Publisher.PublishGraphics(mesh, ctrlPoint, pubObjId, 0, null, null);
                Publisher.TrMat = curMat;
            }
        }

        /// <summary>
        /// Создание поверхностей для публикации и подготовка к их заливке
        /// </summary>
        /// <param name="Model">Модель Navisworks</param>
        /// <param name="selectedEls">Выбранные элементы для публикации</param>
        public bool BeginSurfacePublication(Model Model, ModelItemCollection selectedEls)
        {
            int listIndex = 0;
            // An empty selection shows a message and returns false before anything is begun.
            if (selectedEls.Count == 0)
            {
                MessageBox.Show("Укажите элементы для публикации в \"Поверхности\"");
                return false;
            }

            // Only the children of the first selected item are used, one list per child. Since
            // listIndex starts at 0, m_ModelItems should hold no lists yet.
            IEnumerator<ModelItem> Iter = selectedEls.First.Children.GetEnumerator();
            Iter.Reset();
            while (Iter.MoveNext())
            {
                ModelItem item = Iter.Current;
                m_ModelItems.Add(new List<ModelItem>());
                GetModelItems(item, listIndex);
                listIndex++;
            }

            m_GeomSurfaceBuilder = new LandSurfaceGeomBuilder();

            Autodesk.Navisworks.Api.Units units = Model.Units;

            if (units == Autodesk.Navisworks.Api.Units.Meters)
                m_GeomSurfaceBuilder.DimMultiplicator = 1000f;
            if (units == Autodesk.Navisworks.Api.Units.Centimeters)
                m_GeomSurfaceBuilder.DimMultiplicator = 10f;
            if (units == Autodesk.Navisworks.Api.Units.Feet)
                m_GeomSurfaceBuilder.DimMultiplicator = 304.8f;
            if (units == Autodesk.Navisworks.Api.Units.Inches)
                m_GeomSurfaceBuilder.DimMultiplicator = 25.4f;
            if (units == Autodesk.Navisworks.Api.Units.Kilometers)
                m_GeomSurfaceBuilder.DimMultiplicator = 1000 * 1000f;

            // The count is the number of children, not of items. For example, three children give
            // BeginPublication(3).
            return Publisher.BeginPublication(listIndex); // Кол-во объектов в Поверхности
        }
        /// <summary>
        /// Создает образующие элементы в БД, учтанавлвиает заимствование и возможность редактирования их.
        /// </summary>
        /// <param name="selectedEls"></param>
        public void CreateLandSurfaces(ModelItemCollection selectedEls)
        {
            var element = new CSElement();
            // The group element is named after the first selected item. Its children are added in
            // the same order BeginSurfacePublication enumerated, one per list.
            if (selectedEls.First.DisplayName != null)
                element.Name = selectedEls.First.DisplayName;
            else
                element.Name = "Поверхность";

            // Раздел [Поверхности]
            element.AddParameter("SYS_CATEGORY_GROUP", "Поверхность", "Группа данных", "Surface"); // 1

            IEnumerator<ModelItem> enumerator = selectedEls.First.Children.GetEnumerator();
            enumerator.Reset();
            while (enumerator.MoveNext())
            {
                ModelItem item = enumerator.Current;
                CSElement child = element.AddChild(item.DisplayName);

                // Раздел [Поверхности]
                child.AddParameter("SYS_CATEGORY_GROUP", "Поверхность", "Группа данных", "Surface"); // 1
            }

            Publisher.PublishSurfaceObjects(element);
        }
        /// <summary>
        /// Рарзбивка поверхностей на отдельные линии и точки и публикация.
        /// </summary>
        /// <param name="prForm"></param>
        public void PublishLandSurfaces(ProgressForm prForm)
        {
            // Sets the bar's maximum to the total item count, replacing the old value rather than
            // adding to it.
            int numOfItems = 0;
            for (int i = 0; i < m_ModelItems.Count; i++)
            {
                numOfItems += m_ModelItems[i].Count;
            }

            prForm.progressBar.Maximum = numOfItems;
            prForm.Show();
            prForm.Refresh();

            for (int i = 0; i < m_ModelItems.Count; i++) // идём по массиву Items для публикации
            {
                for (int j = 0; j < m_ModelItems[i].Count; j++)
                {
                    // Build gathers points and surfaces over every item of the current list, so
                    // each list is published as one land.
                    m_GeomSurfaceBuilder.Build(m_ModelItems[i][j]);
                    prForm.progressBar.PerformStep();
                    prForm.BringToFront();
                }
                // A land is published only when both points and surfaces were gathered. Color is
                // whatever the builder holds after the list's last item.
                if (m_GeomSurfaceBuilder.LandPoints.Count != 0 &&
                    m_GeomSurfaceBuilder.LandSurfaces.Count != 0)
                    Publisher.PublishLand(m_GeomSurfaceBuilder.LandPoints,
                        m_GeomSurfaceBuilder.LandSurfaces,
                        m_GeomSurfaceBuilder.Color);
                // Clearing after every list, published or not, keeps one list's geometry out of
                // the next list's land.
                m_GeomSurfaceBuilder.Clear();
            }
        }
    }
}
