/*
 * Holds two content expansion depths whose setters clamp values to 0–5, logging a warning whenever
 * a value is changed.
 */
using EPiServer.Logging;

namespace Dalnonix.ContentGraph.Cms.NetCore.Models
{
    public class ExpandContentLevel
    {
        internal ILogger _logger = LogManager.GetLogger(typeof(ExpandContentLevel));

        public bool ExpandPageContentAreasInContentAreas { get; set; } = true;

        /// <summary>
        /// Initial values bypass GetValue, so Default starts at 1 and ContentArea at 3.
        /// </summary>
        private int _default = DefaultExpandValue;
        private int _contentArea = DefaultExpandContentAreaValue;

        public int Default
        {
            get => _default;
            set => _default = GetValue(value, nameof(Default));
        }

        public int ContentArea
        {
            get => _contentArea;
            set => _contentArea = GetValue(value, nameof(ContentArea));
        }

        private int GetValue(int value, string propName)
        {
            // Negative values fall back to 1, not to 0 or the property's own initial value, e.g.
            // ContentArea = -2 stores 1; values above 5 store 5.
            if (value < 0)
            {
                _logger?.Warning($"ContentLevel.{propName} must be in 0-5, set to {DefaultExpandValue}");
                return DefaultExpandValue;
            }

            if (value > Maximum)
            {
                _logger?.Warning($"ContentLevel.{propName} must be in 0-5, set to {Maximum}");
                return Maximum;
            }

            return value;
        }

        /// <summary>
        /// Copies all fields, including the logger reference.
        /// </summary>
        public ExpandContentLevel ShallowClone()
        {
            return (ExpandContentLevel)MemberwiseClone();
        }

        private const int DefaultExpandValue = 1;
        private const int DefaultExpandContentAreaValue = 3;
        private const int Maximum = 5;
    }
}
