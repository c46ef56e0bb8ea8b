using System.Collections.Generic;

namespace Entitl
{
    /// <summary>
    /// Параметр привязки
    /// </summary>
    public class ParamBind
    {
        /// <summary>
        /// Имя параметра
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Список категорий для привязки
        /// </summary>
        public List<string> CategoriesList { get; set; }

        /// <summary>
        /// Вариант привязки
        /// </summary>
        public BindingEnum Bind { get; set; }
    }
}
