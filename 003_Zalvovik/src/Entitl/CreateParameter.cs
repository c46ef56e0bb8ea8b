/*
 * Binds the add-in's shared parameters to the active document. Command.Execute runs the
 * authorization check and then CreateSHP.CreateSharedParameters. That method reads the embedded
 * shared-parameter file into ParamBind entries, writes a copy to disk and points the application
 * at it. Inside one transaction it then calls CreateSharedParameterByCategory for each entry,
 * which finds the definition, builds a category set from the entry's names plus any categories
 * already bound, and replaces or adds the binding.
 */
namespace Entitl
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;

    /// <summary>
    /// One parameter to bind: its name, the category words read from the file, and whether it binds
    /// per instance or per type.
    /// </summary>
    public class ParamBind
    {
        public string Name { get; set; }
        public List<string> CategoriesList { get; set; }
        public BindingEnum Bind { get; set; }
    }


    public static class CreateParameter
    {
        /// <summary>
        /// Must run inside an open transaction. Prefers the definition already bound in the
        /// document, otherwise the first group in the current shared-parameter file that has the
        /// name; if neither exists, it returns without changes. Categories already bound are kept,
        /// so running it again only widens the set.
        /// </summary>
        public static void CreateSharedParameterByCategory(ParamBind paramBind, ExternalCommandData commandData)
        {
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var app = uiapp.Application;
            var doc = uidoc.Document;
            var definitionGroups = app.OpenSharedParameterFile().Groups;
            Definition currentDef = null;
            Binding currentBinding = null;
            CategorySet CatSet = app.Create.NewCategorySet();
            Categories cats = uiapp.ActiveUIDocument.Document.Settings.Categories;

            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();

            while (iterator.MoveNext())
            {
                // The block after continue runs only for the first binding whose name matches.
                if (iterator.Key.Name != paramBind.Name) continue;
                {
                    currentDef = iterator.Key;
                    currentBinding = iterator.Current as Binding;
                    break;
                }
            }

            foreach (DefinitionGroup definitionGroup in definitionGroups)
            {
                if (definitionGroup.Definitions[paramBind.Name] == null) continue;
                // ??= keeps a definition found in the document over one from the file, and the
                // first matching file group over later ones.
                currentDef ??= definitionGroup.Definitions[paramBind.Name];
            }

            if (currentDef == null)
                return;

            // Only these Russian category names are recognised; any other word in CategoriesList,
            // including the binding-kind word, is ignored.
            if (paramBind.CategoriesList.Contains("Обобщенные модели"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_GenericModel));
            if (paramBind.CategoriesList.Contains("Стены"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Walls));
            if (paramBind.CategoriesList.Contains("Помещения"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Rooms));
            if (paramBind.CategoriesList.Contains("Двери"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Doors));
            if (paramBind.CategoriesList.Contains("Окна"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Windows));
            if (paramBind.CategoriesList.Contains("Полы"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Floors));
            if (paramBind.CategoriesList.Contains("Кровли"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Roofs));
            if (paramBind.CategoriesList.Contains("Потолки"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Ceilings));
            if (paramBind.CategoriesList.Contains("Виды"))
                CatSet.Insert(cats.get_Item(BuiltInCategory.OST_Views));
            // Merges the existing categories so a rebind never drops ones the parameter already
            // had; an insert that throws is skipped.
            if (currentBinding is ElementBinding elementBinding)
                foreach (Category category in elementBinding.Categories)
                {
                    try { CatSet.Insert(category); }
                    catch
                    {
                        // ignored
                    }
                }

            InstanceBinding newInstanceBinding = app.Create.NewInstanceBinding(CatSet);
            TypeBinding newTypeBinding = app.Create.NewTypeBinding(CatSet);
            // Both bindings come from the same set, and Bind picks which one is used.
            Binding newBinding = paramBind.Bind == BindingEnum.Type ? (Binding)newTypeBinding : newInstanceBinding;

            // ReInsert returns false when the definition isn't bound yet, in which case Insert
            // adds it.
            if (!uiapp.ActiveUIDocument.Document.ParameterBindings.ReInsert(currentDef, newBinding))
            {
                uiapp.ActiveUIDocument.Document.ParameterBindings.Insert(currentDef, newBinding);
            }

            CatSet.Clear();
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class CreateSHP
    {
        /// <summary>
        /// Reads the resource Zalvovik.Zalvovik_spf_v15.txt from the executing assembly and parses
        /// it before the transaction starts. It then copies the file to disk and switches the
        /// shared-parameter file to that copy, because CreateSharedParameterByCategory looks
        /// definitions up through OpenSharedParameterFile.
        /// </summary>
        public static void CreateSharedParameters(ExternalCommandData commandData, Autodesk.Revit.ApplicationServices.Application app, Document doc)
        {
            // Names bound before this run, used to label each entry as updated or created.
            List<string> documentCurrentParameters = new List<string>();
            var bindingMap = doc.ParameterBindings;

            var iterator = bindingMap.ForwardIterator();
            iterator.Reset();

            while (iterator.MoveNext())
            {
                Definition param = iterator.Key;
                documentCurrentParameters.Add(param.Name);
            }

            List<ParamBind> ListBind = new List<ParamBind>();

            using (Stream strem = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Zalvovik.Zalvovik_spf_v15.txt"))
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(strem))
                {
                    using (StreamReader sr = new StreamReader(strem))
                    {
                        char[] patterns = { '\n' };
                        char[] tabpattern = { '\t' };
                        char[] patternn = { '#' };
                        string words = sr.ReadToEnd();
                        // Splits on '\n' only, so lines from a CRLF file keep a trailing '\r'.
                        string[] lines = words.Split(patterns);

                        foreach (string line in lines)
                        {
                            if (!line.StartsWith("PARAM")) continue;
                            // Needs at least eight tab-separated fields: field 2 is the name and
                            // field 7 holds '#'-separated words.
                            if (line.Split(tabpattern).Length <= 7) continue;
                            // Field 7 gives both the binding kind and the categories. Example:
                            // "Экземпляр#Стены#Двери#" splits into
                            // ["Экземпляр","Стены","Двери",""]. A first word of "Экземпляр" means
                            // an instance binding and any other first word means a type binding,
                            // and the piece after the last '#' is removed below.
                            var orig_bind = new ParamBind()
                            {
                                Name = line.Split(tabpattern)[2],
                                CategoriesList = line.Split(tabpattern)[7].Split(patternn).ToList(),
                                Bind = line.Split(tabpattern)[7].Split(patternn)[0] == "Экземпляр" ? BindingEnum.Instance : BindingEnum.Type
                            };

                            // Remove deletes the first element equal to the last value, which is
                            // the trailing piece unless the same text appears earlier in the list.
                            orig_bind.CategoriesList.Remove(orig_bind.CategoriesList.Last());
                            ListBind.Add(orig_bind);
                        }
                    }
                }
            }

            using (Transaction t = new Transaction(doc, "Создание параметров Орбис"))
            {
                t.Start();
                string origPath = commandData.Application.Application.SharedParametersFilename;
                // The copy goes into the folder saved in fop_copy_path8 under the resource's file
                // name, overwriting any existing file.
                string newPath = System.IO.Path.Combine(Zalvovik.Settings.Default.fop_copy_path8, "Zalvovik_spf_v15.txt");
                string resourceName = "Zalvovik.Zalvovik_spf_v15.txt";
                try
                {
                    using (Stream input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(input))
                        {
                            using (System.IO.FileStream output = new System.IO.FileStream(newPath, System.IO.FileMode.Create))
                            {
                                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(output))
                                {
                                    // Читаем данные из потока ресурса и записываем их в файл
                                    writer.Write(reader.ReadBytes((int)input.Length));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // On failure the user is asked for a folder, which is saved only if confirmed,
                    // and the copy is retried once with the resulting path. A second failure is
                    // not caught, so the transaction is disposed without a commit.
                    TaskDialog.Show("Предупреждение!", $"Не получилось скопировать ФОП для привязки новых параметров. Ошибка: {Environment.NewLine}" + ex.Message + $"{Environment.NewLine}Укажите папку, куда можно скопировать ФОП.");

                    using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            Zalvovik.Settings.Default.fop_copy_path8 = fbd.SelectedPath;
                            Zalvovik.Settings.Default.Save();
                        }
                    }

                    newPath = System.IO.Path.Combine(Zalvovik.Settings.Default.fop_copy_path8, "Zalvovik_spf_v15.txt");

                    using (Stream input = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(input))
                        {
                            using (System.IO.FileStream output = new System.IO.FileStream(newPath, System.IO.FileMode.Create))
                            {
                                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(output))
                                {
                                    writer.Write(reader.ReadBytes((int)input.Length));
                                }
                            }
                        }
                    }
                }

                // This changes the application-wide shared-parameter file, not a setting of this
                // document.
                commandData.Application.Application.SharedParametersFilename = newPath;
                string remarks = "Parameters created:" + Environment.NewLine;

                foreach (ParamBind item in ListBind)
                {
                    string att = documentCurrentParameters.Contains(item.Name) ? "updated" : "created";
                    remarks += att + ": " + item.Name + Environment.NewLine;
                    CreateParameter.CreateSharedParameterByCategory(item, commandData);
                }

                // All bindings are committed together; an exception from any entry leaves before
                // Commit.
                t.Commit();
            }
        }
    }

    /// <summary>
    /// Manual mode: the command opens its own transaction inside CreateSHP.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when authorization fails, before touching the document; otherwise runs
        /// Maintain.MaintainInitialSettings and then creates the parameters.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            var app = uiapp.Application;
            var doc = uidoc.Document;

            if (!Authorization.AuthorizationResult(uiapp)) return Result.Cancelled;
            Maintain.MaintainInitialSettings(doc);
            CreateSHP.CreateSharedParameters(commandData, app, doc);

            return Result.Succeeded;
        }
    }
}
