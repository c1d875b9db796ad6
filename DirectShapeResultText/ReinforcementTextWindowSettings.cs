using System.Runtime.Serialization;

namespace DirectShapeResultText
{
    /// <summary>
    /// Последний выбор результата для DirectShapeResultText.
    /// </summary>
    [DataContract]
    internal sealed class ReinforcementTextWindowSettings
    {
        /// <summary>
        /// Получает или задаёт семейство результата.
        /// </summary>
        [DataMember(Order = 1)]
        public string ResultFamily { get; set; }

        /// <summary>
        /// Получает или задаёт ключ выбранной компоненты результата.
        /// </summary>
        [DataMember(Order = 2)]
        public string ComponentKey { get; set; }

        /// <summary>
        /// Получает или задаёт тип загружения.
        /// </summary>
        [DataMember(Order = 3)]
        public string LoadCaseKind { get; set; }

        /// <summary>
        /// Получает или задаёт значение загружения.
        /// </summary>
        [DataMember(Order = 4)]
        public string LoadCaseValue { get; set; }

        /// <summary>
        /// Получает или задаёт выбранный типоразмер текста.
        /// </summary>
        [DataMember(Order = 5)]
        public string TextTypeName { get; set; }

        /// <summary>
        /// Получает или задаёт признак режима экстремума по выбранным загружениям.
        /// </summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public bool UseLoadCaseExtrema { get; set; }

        /// <summary>
        /// Получает или задаёт режим экстремума по загружениям.
        /// </summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        public string LoadCaseExtremumMode { get; set; }

        /// <summary>
        /// Получает или задаёт отмеченные загружения для режима экстремума.
        /// </summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public string[] SelectedLoadCaseValues { get; set; }

        /// <summary>
        /// Получает или задаёт источник значений: загружения, РСН или РСУ.
        /// </summary>
        [DataMember(Order = 9, EmitDefaultValue = false)]
        public string ResultSource { get; set; }

        /// <summary>
        /// Получает или задаёт ИД сочетания РСН или РСУ.
        /// </summary>
        [DataMember(Order = 10, EmitDefaultValue = false)]
        public string CombinationOptionId { get; set; }

        /// <summary>
        /// Получает или задаёт признак скрытия окна обновления арматурных подписей.
        /// </summary>
        [DataMember(Order = 11, EmitDefaultValue = false)]
        public bool SuppressUpdateDialog { get; set; }
    }
}
