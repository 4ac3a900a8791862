namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata {
    /// <summary>
    ///   Ett starkt typat resurssträngobjekt för sökningar efter lokaliserade strängar m.m.
    /// </summary>
    // Har den här klassen genererats av StronglyTypedResourceBuilder
    // klass via ett verktyg som Verktyget ResGen eller Visual Studio.
    // Om du vill lägga till eller ta bort en medlem redigerar du .ResX-filen och kör sedan ResGen
    // igen med /str-alternativet eller återskapar ditt Visual Studio-projekt.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class ProcessMetatadaPropertyNames {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ProcessMetatadaPropertyNames() {
        }
        
        /// <summary>
        ///   Returnerar cachelagrad ResourceManager-instans som används av den här klassen.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Eldatix.Mitedor.BrameNia.ClientBackend.ProcessMetadata.ProcessMetatadaPropert" +
                            "yNames", typeof(ProcessMetatadaPropertyNames).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Åsidosätter CurrentUICulture-egenskapen för den aktuella tråden för alla
        ///   resursuppslagningar med hjälp av den här starkt typade resursklassen.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar Part name.
        /// </summary>
        public static string ComponentName {
            get {
                return ResourceManager.GetString("ComponentName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar Operation.
        /// </summary>
        public static string OperationId {
            get {
                return ResourceManager.GetString("OperationId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Söker efter en lokaliserad sträng som liknar Preset name.
        /// </summary>
        public static string PresetName {
            get {
                return ResourceManager.GetString("PresetName", resourceCulture);
            }
        }
    }
}
