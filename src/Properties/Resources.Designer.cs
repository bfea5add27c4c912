namespace BelvoVik.Tac.ClientServices.Core.Properties
{

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		private static global::System.Globalization.CultureInfo resourceCulture;

		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources()
		{
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if ((resourceMan == null))
				{
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BelvoVik.Tac.ClientServices.Core.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string App
		{
			get
			{
				return ResourceManager.GetString("App", resourceCulture);
			}
		}

		internal static byte[] BouncyCastle_Crypto
		{
			get
			{
				object obj = ResourceManager.GetObject("BouncyCastle_Crypto", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] Interop_NetFwTypeLib
		{
			get
			{
				object obj = ResourceManager.GetObject("Interop_NetFwTypeLib", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] Ionic_Zip
		{
			get
			{
				object obj = ResourceManager.GetObject("Ionic_Zip", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] Newtonsoft_Json
		{
			get
			{
				object obj = ResourceManager.GetObject("Newtonsoft_Json", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] BelvoVikTAC_CS_GUI
		{
			get
			{
				object obj = ResourceManager.GetObject("BelvoVikTAC_CS_GUI", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] PS_Root_CA_Cert
		{
			get
			{
				object obj = ResourceManager.GetObject("PS_Root_CA_Cert", resourceCulture);
				return ((byte[])(obj));
			}
		}

		internal static byte[] PS_TAC_CA_cert
		{
			get
			{
				object obj = ResourceManager.GetObject("PS_TAC_CA_cert", resourceCulture);
				return ((byte[])(obj));
			}
		}
	}
}
