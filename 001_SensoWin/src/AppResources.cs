using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace SensoWin
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Manufacturer
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Manufacturer()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((SensoWin.Manufacturer.resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SensoWin.Manufacturer", typeof(Manufacturer).Assembly);
                    SensoWin.Manufacturer.resourceMan = temp;
                }
                return SensoWin.Manufacturer.resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return SensoWin.Manufacturer.resourceCulture;
            }
            set
            {
                SensoWin.Manufacturer.resourceCulture = value;
            }
        }

        internal static string KEY_APPLICATION_TITLE
        {
            get
            {
                return ResourceManager.GetString("KEY_APPLICATION_TITLE", resourceCulture);
            }
        }

        internal static string KEY_CATALOG_URL
        {
            get
            {
                return ResourceManager.GetString("KEY_CATALOG_URL", resourceCulture);
            }
        }

        internal static string KEY_DLG_ABOUT_COPYRIGHT
        {
            get
            {
                return ResourceManager.GetString("KEY_DLG_ABOUT_COPYRIGHT", resourceCulture);
            }
        }

        internal static string KEY_DLG_ABOUT_VERSION
        {
            get
            {
                return ResourceManager.GetString("KEY_DLG_ABOUT_VERSION", resourceCulture);
            }
        }

        internal static string KEY_FCU
        {
            get
            {
                return ResourceManager.GetString("KEY_FCU", resourceCulture);
            }
        }

        internal static string KEY_FCU_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_FCU_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMC
        {
            get
            {
                return ResourceManager.GetString("KEY_SMC", resourceCulture);
            }
        }

        internal static string KEY_SMC_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMC_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SME
        {
            get
            {
                return ResourceManager.GetString("KEY_SME", resourceCulture);
            }
        }

        internal static string KEY_SME_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SME_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMM
        {
            get
            {
                return ResourceManager.GetString("KEY_SMM", resourceCulture);
            }
        }

        internal static string KEY_SMM_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMM_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMP
        {
            get
            {
                return ResourceManager.GetString("KEY_SMP", resourceCulture);
            }
        }

        internal static string KEY_SMP_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMP_SHORT", resourceCulture);
            }
        }

        internal static string KEY_UPDATE_URL
        {
            get
            {
                return ResourceManager.GetString("KEY_UPDATE_URL", resourceCulture);
            }
        }

        internal static string SMM_CAN_SENOR_TYPE
        {
            get
            {
                return ResourceManager.GetString("SMM_CAN_SENOR_TYPE", resourceCulture);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Manufacturer_Seldelio
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Manufacturer_Seldelio()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((SensoWin.Manufacturer_Seldelio.resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SensoWin.Manufacturer_Seldelio", typeof(Manufacturer_Seldelio).Assembly);
                    SensoWin.Manufacturer_Seldelio.resourceMan = temp;
                }
                return SensoWin.Manufacturer_Seldelio.resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return SensoWin.Manufacturer_Seldelio.resourceCulture;
            }
            set
            {
                SensoWin.Manufacturer_Seldelio.resourceCulture = value;
            }
        }

        internal static string KEY_APPLICATION_TITLE
        {
            get
            {
                return ResourceManager.GetString("KEY_APPLICATION_TITLE", resourceCulture);
            }
        }

        internal static string KEY_CATALOG_URL
        {
            get
            {
                return ResourceManager.GetString("KEY_CATALOG_URL", resourceCulture);
            }
        }

        internal static string KEY_DLG_ABOUT_COPYRIGHT
        {
            get
            {
                return ResourceManager.GetString("KEY_DLG_ABOUT_COPYRIGHT", resourceCulture);
            }
        }

        internal static string KEY_DLG_ABOUT_VERSION
        {
            get
            {
                return ResourceManager.GetString("KEY_DLG_ABOUT_VERSION", resourceCulture);
            }
        }

        internal static string KEY_FCU
        {
            get
            {
                return ResourceManager.GetString("KEY_FCU", resourceCulture);
            }
        }

        internal static string KEY_FCU_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_FCU_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMC
        {
            get
            {
                return ResourceManager.GetString("KEY_SMC", resourceCulture);
            }
        }

        internal static string KEY_SMC_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMC_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SME
        {
            get
            {
                return ResourceManager.GetString("KEY_SME", resourceCulture);
            }
        }

        internal static string KEY_SME_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SME_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMM
        {
            get
            {
                return ResourceManager.GetString("KEY_SMM", resourceCulture);
            }
        }

        internal static string KEY_SMM_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMM_SHORT", resourceCulture);
            }
        }

        internal static string KEY_SMP
        {
            get
            {
                return ResourceManager.GetString("KEY_SMP", resourceCulture);
            }
        }

        internal static string KEY_SMP_SHORT
        {
            get
            {
                return ResourceManager.GetString("KEY_SMP_SHORT", resourceCulture);
            }
        }

        internal static string KEY_UPDATE_URL
        {
            get
            {
                return ResourceManager.GetString("KEY_UPDATE_URL", resourceCulture);
            }
        }

        internal static string SMM_CAN_SENOR_TYPE
        {
            get
            {
                return ResourceManager.GetString("SMM_CAN_SENOR_TYPE", resourceCulture);
            }
        }
    }
}
