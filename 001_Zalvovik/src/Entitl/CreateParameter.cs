/*
 * Binds a shared parameter, found by name, to categories of the active document. The definition is
 * taken from the document's existing bindings first, and only otherwise from the shared parameter
 * file. The category set is the names from ParamBind.CategoriesList plus any categories already
 * bound, so repeated calls only widen the binding. The result replaces the old binding through
 * ReInsert, or is added through Insert. As the Revit API requires for changing bindings, the
 * caller must have a transaction open.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Entitl
{
    /// <summary>
    /// Класс с методом создания общего параметра
    /// </summary>
    public static class  CreateParameter
    {
        /// <summary>
        /// Метод создания общего параметра
        /// </summary>
        /// <param name="paramBind"></param>
        /// <param name="commandData"></param>
        public static void CreateSharedParameterByCategory(ParamBind paramBind, ExternalCommandData commandData)
        {
            UIApplication uiApp = commandData.Application;

            UIDocument uiDoc = uiApp.ActiveUIDocument;

            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;

            Document doc = uiDoc.Document;

            // Null when no shared parameter file is set or it cannot be opened. Only parameters
            // already bound in the document can then be found.
            DefinitionGroups myGroup = app.OpenSharedParameterFile()?.Groups;

            Definition myDefinition = null;

            Binding binding = null;

            CategorySet myCategories = app.Create.NewCategorySet();

            Categories cats = uiApp.ActiveUIDocument.Document.Settings.Categories;

            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();

            iterator.Reset();

            // The first binding whose definition name matches wins. Its current binding is kept so
            // its categories can be merged below.
            while (iterator.MoveNext())
            {
                if (iterator.Key.Name != paramBind.Name) continue;

                myDefinition = iterator.Key;

                binding = iterator.Current as Binding;

                break;
            }

            // Fills myDefinition only if it is still null, so a definition already bound in the
            // document takes precedence. Among groups, the first one that holds the name supplies
            // the definition.
            if (myGroup != null)
            foreach (DefinitionGroup myDefinitionGroup in myGroup)
            {
                if (myDefinitionGroup.Definitions[paramBind.Name] == null) continue;

                myDefinition ??= myDefinitionGroup.Definitions[paramBind.Name];
            }

            // With no definition under this name, nothing is bound and the call returns without
            // notice.
            if (myDefinition == null) return;

            // Only these nine exact, case-sensitive Russian names are recognised. Other entries in
            // CategoriesList are ignored.
            if (paramBind.CategoriesList.Contains("Обобщенные модели"))
                myCategories.Insert(cats[BuiltInCategory.OST_GenericModel]);

            if (paramBind.CategoriesList.Contains("Стены"))
                myCategories.Insert(cats[BuiltInCategory.OST_Walls]);

            if (paramBind.CategoriesList.Contains("Помещения"))
                myCategories.Insert(cats[BuiltInCategory.OST_Rooms]);

            if (paramBind.CategoriesList.Contains("Двери"))
                myCategories.Insert(cats[BuiltInCategory.OST_Doors]);

            if (paramBind.CategoriesList.Contains("Окна"))
                myCategories.Insert(cats[BuiltInCategory.OST_Windows]);

            if (paramBind.CategoriesList.Contains("Полы"))
                myCategories.Insert(cats[BuiltInCategory.OST_Floors]);

            if (paramBind.CategoriesList.Contains("Кровли"))
                myCategories.Insert(cats[BuiltInCategory.OST_Roofs]);

            if (paramBind.CategoriesList.Contains("Потолки"))
                myCategories.Insert(cats[BuiltInCategory.OST_Ceilings]);

            if (paramBind.CategoriesList.Contains("Виды"))
                myCategories.Insert(cats[BuiltInCategory.OST_Views]);

            // Merges the categories that are already bound, so rebinding never drops them. A
            // category that cannot be inserted is skipped.
            if (binding is ElementBinding elementBinding)
            {
                foreach (Category category in elementBinding.Categories)
                {
                    try
                    {
                        myCategories.Insert(category);
                    }
                    catch
                    {
                        continue;
                    }
                }
            }

            var myInstanceBinding = app.Create.NewInstanceBinding(myCategories);

            var myTypeBinding = app.Create.NewTypeBinding(myCategories);
            
            // The existing binding kind does not matter: the kind chosen by paramBind.Bind
            // replaces it.
            Binding myBinding = paramBind.Bind == BindingEnum.Instance ? myInstanceBinding : myTypeBinding;

            // ReInsert returns false when the definition is not yet bound, and Insert then adds
            // it.
            if (!uiApp.ActiveUIDocument.Document.ParameterBindings.ReInsert(myDefinition, myBinding))
            {
                uiApp.ActiveUIDocument.Document.ParameterBindings.Insert(myDefinition, myBinding);
            }

            myCategories.Clear();
        }
    }
}
