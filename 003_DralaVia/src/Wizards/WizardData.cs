using System;
using System.Collections.Generic;

namespace DralaVia.Wizards
{
    /// <summary>
    /// The data the pages of a wizard share: every instance hands out the same dictionary, which
    /// Wizard.Show empties when a wizard starts.
    /// </summary>
    public class WizardData
    {
        private static readonly Dictionary<String, Object> _dicData = new Dictionary<String, Object>();

        public Dictionary<String, Object> Data
        {
            get
            {
                return _dicData;
            }
        }
    }
}
