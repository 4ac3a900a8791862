/*
 * Stores and restores a digital twin of a turned component as plain text files in two folders.
 * Insert and material catalogues live in ToolAssemblyFolderPath. Component and per-operation files
 * live in ComponentFolderPath, and their names encode component, part and operation separated by
 * underscores, which the listing methods split apart again. Every twin file is a fixed sequence of
 * header lines and semicolon-separated value lines, so each loader must read lines in exactly the
 * order its saver writes them. LoadComponent reads the component file and then calls LoadOperation
 * for each listed operation, passing each operation's machined profile on as the next start
 * profile. LoadOperation merges machine, strain and acceleration CSV logs for every cut onto one
 * time axis and finishes by replaying the cut through RunOperation.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using Eldatix.Mitedor.BrameNia.Tooling.SignalProcessing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.DigitalTwin
{
    public class ComponentTwinLoadSave
    {

        /// <summary>
        /// Path to the present system where the component txt files are stored.
        /// </summary>
        public static string ComponentFolderPath { get; set; }

        /// <summary>
        /// Path where the tool-data is stored.
        /// </summary>
        public static string ToolAssemblyFolderPath { get; set; }

        #region AvailableInserts

        /// <summary>
        /// Loads cutting inserts from the AvailableInserts.txt file with the form; Name;NoseRadius;Alfa;Beta<br/>
        /// located in ToolAssemblyFolderPath.
        /// </summary>
        /// <returns>List of all cutting inserts in the file.</returns>
        public static List<CuttingInsert> LoadAvailableInserts()
        {
            List<CuttingInsert> insertList = new List<CuttingInsert>();

            string filePath;
            filePath = Path.Combine(ToolAssemblyFolderPath, "AvailableInserts.txt");

            // A missing catalogue returns an empty list instead of throwing, so callers see the
            // same result for no file and for an empty file.
            if (!File.Exists(filePath))
            {
                return insertList;
            }
            using (StreamReader sr = new StreamReader(File.OpenRead(filePath), Encoding.UTF8))
            {
                var line = sr.ReadLine();

                while (line != null)
                {

                    // Fields are positional: name;noseRadius;alfa;beta. A field that TryParse
                    // rejects stays 0. A line with fewer than four fields, including an empty
                    // line, throws IndexOutOfRangeException and aborts the whole load.
                    string[] data = line.Split(';');

                    string name = data[0];
                    double.TryParse(data[1], out double noseRadius); // [mm]
                    double.TryParse(data[2], out double alfa); // [deg]
                    double.TryParse(data[3], out double beta); // [deg]

                    insertList.Add(new CuttingInsert(name, noseRadius, alfa, beta));

                    line = sr.ReadLine();
                }
            }
            return insertList;
        }

        public static void SaveAvailableInserts(List<CuttingInsert> insertList)
        {
            // File.Create truncates any existing file, so the list passed in replaces the whole
            // catalogue. Values use ToString() in the current culture, which matches the
            // culture-dependent TryParse used when the file is read back.
            using (StreamWriter sw = new StreamWriter(File.Create(Path.Combine(ToolAssemblyFolderPath, "AvailableInserts.txt")), Encoding.UTF8))
            {
                foreach (var insert in insertList)
                {
                    string line = "";

                    // The name is written as is, so a name containing ';' would shift every later
                    // field by one on reload.
                    line += insert.Name + ";";
                    line += insert.NoseRadius.ToString()+";";
                    line += insert.Alfa.ToString()+";";
                    line += insert.Beta.ToString();

                    sw.WriteLine(line);
                }
            }
        }

        #endregion

        #region AvailableMaterials

        /// <summary>
        /// Loads Workpiece materials from the AvailableMaterials.txt file with the form;<br/>
        /// Name;Kc1;mc;mu;KtS;KrS <br/>
        /// located in ToolAssemblyFolderPath.
        /// </summary>
        /// <returns>List of all construction materials in the file.</returns>
        public static List<WorkpieceMaterial> LoadAvailableMaterials()
        {

            List<WorkpieceMaterial> materialList = new List<WorkpieceMaterial>();

            string filePath = Path.Combine(ToolAssemblyFolderPath, "AvailableMaterials.txt");

            // As with inserts, a missing file gives an empty list rather than an exception.
            if (!File.Exists(filePath)) { return materialList; }

            using(StreamReader sr = new StreamReader(File.OpenRead(filePath), Encoding.UTF8))
            {
                var line = sr.ReadLine();


                while (line != null)
                {
                    // Each line needs six fields: name;Kc1;mc;mu;KtS;KrS. Unparsable numbers
                    // become 0, and a short line throws IndexOutOfRangeException.
                    string[] data = line.Split(';');

                    string name = data[0];
                    double.TryParse(data[1], out double kc1);//; [MPa]
                    double.TryParse(data[2], out double mc); // [-]
                    double.TryParse(data[3], out double mu); // [-]
                    double.TryParse(data[4], out double ktS); // [-]
                    double.TryParse(data[5], out double krS); // [-]

                    materialList.Add(new WorkpieceMaterial(name, kc1, mc, mu, ktS, krS));
                    line = sr.ReadLine();
                }
            }
            return materialList;
        }// LoadAvailableMaterials


        public static void SaveAvailableMaterials(List<WorkpieceMaterial> materialList)
        {
            // This overwrites the whole material catalogue with the list passed in, written at
            // full precision in the same six-field order the loader expects.
            using (StreamWriter sw = new StreamWriter(File.Create(Path.Combine(ToolAssemblyFolderPath, "AvailableMaterials.txt")), Encoding.UTF8))
            {
                foreach (WorkpieceMaterial workpieceMaterial in materialList)
                {
                    string line = "";
                    line = line + workpieceMaterial.Name + ";";
                    line = line + workpieceMaterial.Kc1.ToString()+";";
                    line = line + workpieceMaterial.Mc.ToString()+";";
                    line = line + workpieceMaterial.Mu.ToString() + ";";
                    line = line + workpieceMaterial.KtS.ToString()+";";
                    line = line + workpieceMaterial.KrS.ToString();
                    
                    sw.WriteLine(line);
                }
            }
        }// SaveAvailableMaterials


        #endregion

        public static void SaveComponent(ComponentTwin componentTwin)
        {
            // A null twin is ignored and no file is written.
            if (componentTwin == null) { return; }

            string cName = componentTwin.ComponentName;

            // The file is named "<ComponentName>_comp.txt". GetComponentList and LoadComponent
            // keep only the text before the first '_', so a component name that contains '_' is
            // listed under its first segment only.
            using (StreamWriter sw = new StreamWriter(File.Create(Path.Combine(ComponentFolderPath, cName + "_comp.txt")), Encoding.UTF8))
            {
                // Each header line is followed by its value line. LoadComponent skips the headers
                // by position and does not check their text.
                sw.WriteLine("ComponentName");
                sw.WriteLine(componentTwin.ComponentName);
                sw.WriteLine("Material");
                // The material is rounded on save, with Kc1 to a whole number and the others to
                // two decimals. For example, Mc 0.254 reloads as 0.25, so a reloaded twin can
                // differ slightly from the catalogue entry.
                sw.WriteLine(componentTwin.material.Name + ";" + componentTwin.material.Kc1.ToString("F0") + ";" + componentTwin.material.Mc.ToString("F2") + ";" + 
                    componentTwin.material.Mu.ToString("F2") + ";" + componentTwin.material.KtS.ToString("F2") + ";" + componentTwin.material.KrS.ToString("F2"));
                sw.WriteLine("WPStartDimension");
                // Item1 is written first. LoadComponent reads the first value as the blank
                // diameter and the second as the start hole diameter.
                sw.WriteLine(componentTwin.WorkPieceStartDimension.Item1.ToString("F3")+";"+componentTwin.WorkPieceStartDimension.Item2.ToString("F3"));
                sw.WriteLine("MachineOperations");
                // Only operation names are stored here; each operation's data goes to its own _op
                // file through SaveCurrentOperation. An empty list writes an empty line, which
                // reloads as a single empty name.
                var torning = "";
                foreach (var op in componentTwin.machineOperations)
                {
                    torning = torning + op.Name + ";";
                }
                torning = torning.TrimEnd(';');
                sw.WriteLine(torning);
                sw.WriteLine("ReferenceParts");
                // An empty reference list writes an empty line, which LoadComponent turns into one
                // empty-string entry.
                var refparts = "";
                foreach (var part in componentTwin.referenceParts)
                {
                    refparts = refparts + part + ";";
                }
                refparts = refparts.TrimEnd(';');
                sw.WriteLine(refparts);

            }
        }// SaveComponent

        public static void SaveCurrentOperation(ComponentTwin componentTwin)
        {
            if (componentTwin == null) { return; }

            // The component file is rewritten first so that its operation list includes the
            // operation being saved.
            SaveComponent(componentTwin);

            string cName = componentTwin.ComponentName;
            string pName = componentTwin.PartNo;
            // Only the last operation is written. With no operations, this line throws
            // ArgumentOutOfRangeException after the component file has already been saved.
            MachineOperation mOp = componentTwin.machineOperations[componentTwin.machineOperations.Count - 1];

            
            // The file name pattern is component_part_operation_op.txt, which GetPartList,
            // GetOperationList and LoadOperation match on. For example, "Shaft", "P1" and "OP2"
            // give "Shaft_P1_OP2_op.txt".
            string fName = Path.Combine(ComponentFolderPath,cName + "_" + pName + "_" + mOp.Name + "_op.txt");
            if(fName.Length == 1) { throw new ArgumentOutOfRangeException(); }
            using (StreamWriter sw = new StreamWriter(File.Create(fName), Encoding.UTF8))
            {
                // The header and value pairs below must stay in the exact order LoadOperation
                // reads them. Adding a field means adding a matching pair of ReadLine calls there.
                sw.WriteLine("CutFileName");
                var csvName = "";
                foreach (string str in mOp.cutFileNames)
                {
                    csvName = csvName + str + ";";
                }
                csvName = csvName.TrimEnd(';');
                sw.WriteLine(csvName);
                sw.WriteLine("ToolName");
                sw.WriteLine(mOp.tool.ToolName);
                sw.WriteLine("StrainToForce");
                // string.Join formats each calibration value with the default double ToString, so
                // no rounding happens here.
                sw.WriteLine(string.Join(";", mOp.tool.StrainCalibration.StrainToForce));
                sw.WriteLine("StrainToDeflection");
                sw.WriteLine(string.Join(";", mOp.tool.StrainCalibration.StrainToDeflection));
                sw.WriteLine("StrainToHoledev");
                sw.WriteLine(string.Join(";", mOp.tool.StrainCalibration.StrainToHoledev));
                sw.WriteLine("AccSens");           

                string accString = "";
                foreach (var a in mOp.tool.AccSensitivity)
                {
                    accString = accString + a.ToString() + ";";
                }
                accString = accString.TrimEnd(';');
                sw.WriteLine(accString);
                sw.WriteLine("Insert");
                // Insert values are rounded to one decimal, unlike the catalogue file. A nose
                // radius of 0.83 is saved as "0.8" and reloads as 0.8.
                string insert = (mOp.insert.Name + ";" + mOp.insert.NoseRadius.ToString("F1") + ";" + mOp.insert.Alfa.ToString("F1") + ";" + mOp.insert.Beta.ToString("F1"));

                sw.WriteLine(insert);
                sw.WriteLine("ToolOffset");
                sw.WriteLine(mOp.ToolOffset.Item1.ToString("F3")+";"+mOp.ToolOffset.Item2.ToString("F3"));
                sw.WriteLine("WPOffset");
                sw.WriteLine(mOp.WorkPieceOffset.Item1.ToString("F3") + ";" + mOp.WorkPieceOffset.Item2.ToString("F3"));
                sw.WriteLine("probingProfile");
                var x_str = "";
                var y_str = "";
                // An empty probing profile writes "0" on both lines, which is the marker
                // LoadOperation tests for. Real points are written with F3, so a single point at
                // zero becomes "0.000" and is not mistaken for the marker.
                if (mOp.probingProfile.Count == 0)
                {
                    x_str += "0;";
                    y_str += "0;";
                }
                else
                {
                    
                    foreach (var tup in mOp.probingProfile)
                    {
                        x_str = x_str + tup.Item1.ToString("F3") + ";";
                        y_str = y_str + tup.Item2.ToString("F3") + ";";
                    }

                }
                x_str = x_str.TrimEnd(';');
                y_str = y_str.TrimEnd(';');
                sw.WriteLine(x_str);
                sw.WriteLine(y_str);

            }
        }// SaveMachineOperation

        #region LoadTwin
        /// <summary>
        /// Get a list of componentTwin names in the ComponentFolderPath. "From list select Component"
        /// </summary>
        /// <returns></returns>
        public static List<string> GetComponentList()
        {
            var folder = ComponentFolderPath;
            // Component names come only from file names, taken as the text before the first '_'.
            // They are ordered by the full file name.
            var fil = Directory.GetFiles(folder, "*_comp.txt")
                .OrderBy(f => new FileInfo(f).Name).ToList();
            List<string> returnList = new List<string>();
            foreach (var filnamn in fil)
            {
                var strings = Path.GetFileName(filnamn);
                returnList.Add(strings.Split('_')[0]);
            }
            return returnList;
        }

        /// <summary>
        /// A ComponentTwin can have one or multiple different parts. Get a list of these parts.
        /// </summary>
        /// <param name="componentName"></param>
        /// <returns></returns>
        public static List<string> GetPartList(string componentName)
        {
            var folder = ComponentFolderPath;
            // Requiring "<component>_" keeps components that merely share a prefix out of the
            // results. The part is the second underscore segment, and duplicates are dropped so
            // each part appears once, in file-name order.
            var op_files = Directory.GetFiles(folder, $"{componentName}_*_*_op.txt")
                .OrderBy(f => new FileInfo(f).Name).ToList(); // the com-name_" is necessary!
            if (op_files == null) { return null; }
            List<string> returnList = new List<string>();
            foreach (var file in op_files)
            {
                var strings = Path.GetFileName(file).Split('_')[1];
                if (!returnList.Contains(strings))
                {
                    returnList.Add(strings);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Get a list of the MachineOperation names that exist for a specific part of a component.
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="partName"></param>
        /// <returns></returns>
        public static List<string> GetOperationList(string componentName, string partName)
        {
            var folder = ComponentFolderPath;
            List<string> returnList = new List<string>();
            // The operation name is the third segment; for example, "Shaft_P1_OP2_op.txt" gives
            // "OP2". Duplicates are skipped.
            var op_files = Directory.GetFiles(folder, $"{componentName}_{partName}_*_op.txt")
                .OrderBy(f => new FileInfo(f).Name).ToList();
            if (op_files == null) { return null; }
            foreach (var filnamn in op_files)
            {
                var strings = Path.GetFileName(filnamn).Split('_')[2];
                if (!returnList.Contains((strings)))
                {
                    returnList.Add(strings);
                }
            }
            return returnList;
        }
        /// <summary>
        /// Load a ComponentTwin with its machine operations up to the given operation.<br/>
        /// If no component or part is given, the most recently created files are used.
        /// </summary>
        /// <param name="componentNo"></param>
        /// <param name="partNo"></param>
        /// <param name="operationNo"></param>
        /// <returns></returns>
        public static ComponentTwin LoadComponent(string componentNo, string partNo, string operationNo)
        {
            var folder = ComponentFolderPath;
            // Files are sorted by ascending creation time, so the last element is the newest
            // component file, and its first segment becomes componentNo.
            if (componentNo == null || componentNo == "")
            {
                var comp_files = Directory.GetFiles(folder, $"*_comp.txt")
                .OrderBy(f => new FileInfo(f).CreationTime).ToList();
                if (comp_files == null || comp_files.Count == 0) { return null; };
                componentNo = Path.GetFileName(comp_files[comp_files.Count - 1]).Split('_')[0];
                ;
            }   // 0_ISO_xyz_op where ISO Is Component



            // Exactly one file must match the name; otherwise null is returned.
            var compFname = Directory.GetFiles(folder, $"{componentNo}_comp.txt");
            if (compFname.Length != 1)
            {
                return null;
            }

            using (StreamReader sr = new StreamReader(File.OpenRead(compFname[0]), Encoding.UTF8))
            {
                // Lines are read in SaveComponent's order, and each header line is discarded. A
                // missing name line yields null here, which is later replaced by
                // "DefaultTwinName".
                sr.ReadLine();
                var componentTwinName = sr.ReadLine();
                sr.ReadLine();
                var material_string = sr.ReadLine();
                if (material_string == null) { return null; }
                var material = material_string.Split(';');
                string m_name = material[0];
                // A material field that fails to parse becomes 0. A material line with fewer than
                // six fields throws IndexOutOfRangeException.
                double.TryParse(material[1], out double kc1);
                double.TryParse(material[2], out double mc);
                double.TryParse(material[3], out double mu);
                double.TryParse(material[4], out double ktS);
                double.TryParse(material[5], out double krS);
                WorkpieceMaterial m_material = new WorkpieceMaterial(m_name, kc1, mc, mu, ktS, krS);

                // WPStart Diameter
                sr.ReadLine();
                var WpDiam_srting = sr.ReadLine();
                // If any later value line is missing, the whole load returns null.
                if (WpDiam_srting == null) { return null;}
                sr.ReadLine();
                var machineOps = sr.ReadLine();
                if (machineOps == null) { return null; }
                sr.ReadLine();
                var refParts = sr.ReadLine();
                if (refParts == null) { return null;}
                

                // The value saved first is the blank diameter and the second is the start hole
                // diameter. The ComponentTwin constructor below takes them in the opposite order.
                double.TryParse(WpDiam_srting.Split(';')[0], out double blankDiameter);
                double.TryParse(WpDiam_srting.Split(';')[1], out double startHoleDiameter);

                // When no part is given, the newest op file of this component supplies both the
                // part and the operation. That operation replaces any operationNo passed in, so
                // loading stops at that operation.
                if (partNo == null || partNo == "")
                {
                    var part_files = Directory.GetFiles(folder, $"{componentNo}_*_*_op.txt")
                    .OrderBy(f => new FileInfo(f).CreationTime).ToList();
                    if (part_files == null || part_files.Count == 0) { return null; }
                    var strings = Path.GetFileName(part_files[part_files.Count - 1]);
                    partNo = strings.Split('_')[1];
                    operationNo = strings.Split('_')[2];
                }

                    
                ComponentTwin returnTwin = new ComponentTwin(componentTwinName ?? "DefaultTwinName", partNo, m_material, startHoleDiameter, blankDiameter, 0.04);

                // Operations load in the saved order, and each one starts from the profile left by
                // the previous one. For example, with "OP1;OP2;OP3" and operationNo "OP2", OP1 and
                // OP2 are added and the loop stops. An operation whose file is missing is skipped
                // without changing the profile. If operationNo matches no name, every operation is
                // loaded.
                foreach (var machining in machineOps.Split(';'))
                {

                    var oplican = LoadOperation(componentNo, partNo, machining, returnTwin.internalProfile);

                    if (oplican != null)
                    {
                        returnTwin.machineOperations.Add(oplican);
                        returnTwin.internalProfile = oplican.machinedProfile;

                        if (machining == operationNo)
                        {
                            break;
                        }
                    }
                    
                }
                if(refParts != null)
                {
                    // An empty saved line splits into one empty string, which is added as a
                    // reference part.
                    foreach(var refPart in refParts.Split(';'))
                    {
                        returnTwin.referenceParts.Add(refPart);
                    }
                }

                return returnTwin;
            }
        }

        /// <summary>
        /// Load a single MachineOperation, given all the relevant parameters. Anything else is unnecessary for an op.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="itemNo"></param>
        /// <param name="operation"></param>
        /// <param name="startProfile"></param>
        /// <param name="averagingSize"></param>
        /// <returns></returns>
        public static MachineOperation LoadOperation(string component, string itemNo, string operation, Tuple<double[], double[]> startProfile, int averagingSize = 25)
        {
            var path = ComponentFolderPath;
            // The file name must match exactly one file; otherwise null is returned and
            // LoadComponent skips this operation.
            var opFiles = Directory.GetFiles(path, $"{component}_{itemNo}_{operation}_op.txt");

            if (opFiles.Length != 1)
            {
                return null;
            }

            using (StreamReader sr = new StreamReader(File.OpenRead(opFiles[0]), Encoding.UTF8))
            {
                // The read order mirrors SaveCurrentOperation. If a value line is missing, its
                // string is null and the Split calls below throw NullReferenceException.
                sr.ReadLine();
                string cutFilesString0 = sr.ReadLine();

                sr.ReadLine();
                string toolString = sr.ReadLine();

                sr.ReadLine();
                string toolStrainToForceString = sr.ReadLine();
                sr.ReadLine();
                string toolStrainToDeflectionString = sr.ReadLine();
                sr.ReadLine();
                string toolStrainToHoledevString = sr.ReadLine();
                sr.ReadLine();

                string toolSensitivityString = sr.ReadLine();
                sr.ReadLine();

                string insertSettString = sr.ReadLine();

                sr.ReadLine();
                string toolOffsetString = sr.ReadLine();

                sr.ReadLine();
                string workpieceOffsetString = sr.ReadLine();
                sr.ReadLine();

                string probing_1 = sr.ReadLine();

                string probing_2 = sr.ReadLine();

                // Each calibration array has one entry per semicolon field, and entries that fail
                // to parse are 0.
                string[] strainToForceSplit = toolStrainToForceString.Split(';');
                double[] strainToForces = new double[strainToForceSplit.Length];
                for (int i = 0; i < strainToForceSplit.Length; i++)
                {
                    double.TryParse(strainToForceSplit[i], out strainToForces[i]);
                }

                // straindef
                string[] strainToDepSplit = toolStrainToDeflectionString.Split(';');
                double[] strainToDefs = new double[strainToDepSplit.Length];
                for (int i = 0; i < strainToDepSplit.Length; i++)
                {
                    double.TryParse(strainToDepSplit[i], out strainToDefs[i]);
                }

                string[] strainToHoleSplit = toolStrainToHoledevString.Split(';');
                double[] strainToHoles = new double[strainToHoleSplit.Length];
                for (int i = 0; i < strainToHoleSplit.Length; i++)
                {
                    double.TryParse(strainToHoleSplit[i], out strainToHoles[i]);
                }

                string[] toolSensitivitySplit = toolSensitivityString.Split(';');
                double[] toolSensitivity = new double[toolSensitivitySplit.Length];
                for (int i = 0; i < toolSensitivitySplit.Length; i++)
                {
                    double.TryParse(toolSensitivitySplit[i], out toolSensitivity[i]);
                }

                // insert
                string[] insertSplit = insertSettString.Split(';');
                string insertName = insertSplit[0];
                // The insert line must have at least four fields, or IndexOutOfRangeException is
                // thrown.
                double.TryParse(insertSplit[1], out double noseRadius);
                double.TryParse(insertSplit[2], out double insert_alpha);
                double.TryParse(insertSplit[3], out double insert_beta);

                // tool offset
                string[] toolOffsetSplit = toolOffsetString.Split(';');
                // The first value goes into Item1 and the second into Item2, matching the order
                // SaveCurrentOperation writes them.
                double.TryParse(toolOffsetSplit[0], out double toolOffsetz);
                double.TryParse(toolOffsetSplit[1], out double toolOffsetx);
                Tuple<double, double> toolOffset = new Tuple<double, double>(toolOffsetz, toolOffsetx);

                // wpOffset
                string[] wpOffsetSplit = workpieceOffsetString.Split(';');
                double.TryParse(wpOffsetSplit[0], out double wpOffsetz);
                double.TryParse(wpOffsetSplit[1], out double wpOffsetx);
                Tuple<double, double> externalProfileOffset = new Tuple<double, double>(wpOffsetz, wpOffsetx);

                // initialize tool etc
                StrainGaugeCalibration strainGaugeCalibration = new StrainGaugeCalibration();
                strainGaugeCalibration.StrainToForce = strainToForces;
                strainGaugeCalibration.StrainToDeflection = strainToDefs;
                strainGaugeCalibration.StrainToHoledev = strainToHoles;
                
                ToolSense mf_tool = new ToolSense(toolString, strainGaugeCalibration);
                mf_tool.AccSensitivity = toolSensitivity;

                CuttingInsert mf_insert = new CuttingInsert(insertName, noseRadius, insert_alpha, insert_beta);
                mf_insert.CreateProfile(noseRadius/10);
              

                // -- Create machine operation from csv ------------------------------------------------------------------

                MachineOperation mOP = new MachineOperation(operation, toolOffset, externalProfileOffset, mf_tool, mf_insert, startProfile);
                // A first probing line of exactly "0" means no probing points. If the x and y
                // lines hold different counts, no points are added.
                if (probing_1 != "0")
                {
                    string[] xString = probing_1.Split(';');
                    string[] yString = probing_2.Split(';');
                    if(xString.Length == yString.Length)
                    {
                        for (int i = 0; i < xString.Length; i++)
                        {
                            double.TryParse(xString[i], out double x);
                            double.TryParse(yString[i], out double y);
                            mOP.probingProfile.Add(new Tuple<double, double>(x, y));
                        }
                    }
                    
                }
                

                

                // Every named cut is appended in order to the same machine and sensor histories,
                // so the operation holds all cuts as one sequence.
                string[] cutFilesString_split = cutFilesString0.Split(';');

                List<double> TimeZero = new List<double>();

                foreach (var cutFileName in cutFilesString_split)
                {
                    mOP.cutFileNames.Add(cutFileName);
                    MachineData machineData = LoadAndResampleMachine(cutFileName);
                    Tuple<double[], double[], double[]> strains = LoadAndAverageStrain(cutFileName);
                    var accs = LoadAcc(cutFileName);

                    double[] time = machineData.TimeHistory.ToArray();
                    // Only the first cut's start time is used as zero. For example, if cut 1
                    // starts at 100.0 s and cut 2 at 160.0 s, cut 2's samples start at 60.0.
                    TimeZero.Add(time[0]);
                    //---------------------------------------------------------------------------------------------------

                    double[] strainForAvg = SignalProcessingFunctionsDT.ResampleArray(strains.Item2, strains.Item1, time);
                    double[] strain2ForAvg = SignalProcessingFunctionsDT.ResampleArray(strains.Item3, strains.Item1, time);

                    SignalProcessingFunctionsDT.MovingAverage avgStrain = new SignalProcessingFunctionsDT.MovingAverage(averagingSize);
                    SignalProcessingFunctionsDT.MovingAverage avgStrain2 = new SignalProcessingFunctionsDT.MovingAverage(averagingSize);

                    // The first sample seeds each average, so the subtraction at index 0 already
                    // has a baseline.
                    avgStrain.AddSample(strainForAvg[0]);
                    avgStrain2.AddSample(strain2ForAvg[0]);

                    for (int i = 0; i < time.Length; i++)
                    {
                        mOP.machineData.TimeHistory.Add(time[i] - TimeZero[0]);
                        mOP.machineData.RpmHistory.Add(machineData.RpmHistory[i]);
                        mOP.machineData.PositionHistory.Add(machineData.PositionHistory[i]);

                        mOP.sensorData.Time.Add(time[i] - TimeZero[0]);
                        // Each strain is stored as its offset from the running average of earlier
                        // samples. It is stored before it is added to the average, so it is never
                        // measured against itself.
                        mOP.sensorData.Strain.Add(new Tuple<double, double>(strainForAvg[i] - avgStrain.Average,
                        strain2ForAvg[i] - avgStrain2.Average));

                        // Samples taken while cutting are kept out of the average, so the baseline
                        // follows only non-cutting strain.
                        if (!(mOP.InCutChip(i) || mOP.InCutForce(i)))
                        {
                            avgStrain.AddSample(strainForAvg[i]);
                            avgStrain2.AddSample(strain2ForAvg[i]);
                        }
                    }

                    if (accs != null)
                    {
                        // Each machine sample gets 64 acceleration samples. tm64 holds fractional
                        // indices in steps of 1/64, and tm64Norm converts them to times by
                        // interpolating time over index. For example, with times 0.00 and 0.02 at
                        // indices 0 and 1, index 0.5 maps to 0.01.
                        int n = 64;
                        double[] tm = SignalProcessingFunctionsDT.BuildLinearArray(0, time.Length, 1);
                        double[] tm64 = SignalProcessingFunctionsDT.DivideByConstant(SignalProcessingFunctionsDT.BuildLinearArray(0, time.Length * n, 1), n);
                        double[] tm64Norm = SignalProcessingFunctionsDT.ResampleArray(time, tm, tm64);

                        // Item2[1] and Item2[2] are the second and third data columns after the
                        // time column in LoadAcc's output.
                        double[] acc64x = SignalProcessingFunctionsDT.ResampleArray(accs.Item2[1].ToArray(), accs.Item1, tm64Norm);
                        double[] acc64y = SignalProcessingFunctionsDT.ResampleArray(accs.Item2[2].ToArray(), accs.Item1, tm64Norm);

                        for (int i = 0; i < time.Length; i++)
                        {
                            double[] xx = new double[n];
                            double[] yy = new double[n];

                            for (int j = 0; j < n; j++)
                            {
                                // Machine sample i takes entries i*64 through i*64+63; for
                                // example, i = 2 reads entries 128 to 191.
                                xx[j] = acc64x[i * n + j];
                                yy[j] = acc64y[i * n + j];
                            }

                            mOP.sensorData.Acceleration.Add(new Tuple<double[], double[]>(xx, yy));
                        }
                    }
                }


                // make sure data is all calculated
                RunOperation(mOP);

                return mOP;
            }
        }

        public static MachineData LoadAndResampleMachine(string cutFileName)
        {
            // Load the _from_machine.csv file for the cut
            var twinDataLocation = "TODO";
            var path = Path.GetDirectoryName(twinDataLocation);
            // Only the first matching file is read. If none matches, mfFiles[0] throws
            // IndexOutOfRangeException.
            var mfFiles = Directory.GetFiles(path, cutFileName + "*_from_machine.csv");

            // Open file and read content
            using (StreamReader sr = new StreamReader(File.OpenRead(mfFiles[0]), Encoding.UTF8))
            {
                // Metadata stored for each cut
                List<double> xTime = new List<double>();
                List<double> xPos = new List<double>();
                List<double> yPos = new List<double>();
                List<double> xRPM = new List<double>();

                string prevline, line;
                // The first line is read and discarded as a header.
                prevline = sr.ReadLine();
                line = sr.ReadLine();

                // iterate over all cuts
                while (line != null)
                {
                    var linesplit = line.Split(';');

                    double time;
                    // The time column keeps only the part before '.', so the fraction is dropped.
                    // Columns 0, 16, 26 and 28 are fixed positions in the log.
                    double.TryParse(linesplit[0].Split('.')[0], out time);

                    double rpm;//;
                    double.TryParse(linesplit[16], out rpm);

                    double curr_x;
                    double.TryParse(linesplit[26], out curr_x);

                    double curr_y;
                    double.TryParse(linesplit[28], out curr_y);

                    prevline = line;
                    line = sr.ReadLine();
                    // A row is kept only when the next line differs from it. In a run of identical
                    // lines only the last is kept, and the final line is always kept because the
                    // next read returns null.
                    if (line != prevline)
                    {
                        xTime.Add(time / 1000);
                        xRPM.Add(rpm / 1000);
                        xPos.Add(curr_x / 1000);
                        yPos.Add(curr_y / 1000);
                    }
                }

                // determine filter order
                var N = 3; // approixmate filter order
                var NDataPoints = 50; // number of data points to check filter order on
                if (xTime.Count < NDataPoints)
                {
                    NDataPoints = xTime.Count;
                }
                // This is the average time step over the first samples, at most 50. For example,
                // 50 samples spaced 0.01 s apart give (49*0.01)/50 = 0.0098. Fewer than one sample
                // throws.
                var fs = (xTime[NDataPoints - 1] - xTime[0]) / (NDataPoints); // filter order is determined by the first NDatapoints data points
                // With fs 0.0098 and N 3, the window is floor(1/(0.0098*3)) = floor(34.01) = 34
                // samples.
                var movingAverageNum = Convert.ToInt32(Math.Floor(1 / (fs * N))); // Number of values in moving average

                // filter spindle RPM and all positions
                var np = SignalProcessingFunctionsDT.ArrayMovingAverageFilter(xRPM.ToArray(), movingAverageNum); // filtered spindleRPM
                var curr_x_fit = SignalProcessingFunctionsDT.ArrayMovingLinearFitFilter(xTime.ToArray(), xPos.ToArray(), movingAverageNum); // filtered x position
                var curr_y_fit = SignalProcessingFunctionsDT.ArrayMovingLinearFitFilter(xTime.ToArray(), yPos.ToArray(), movingAverageNum); // filtered y position

                // limit minimum spindle np, as to not send singularisities to the integration step
                for (int i = 0; i < np.Length; i++)
                {
                    // Raising every filtered value to at least 120 keeps each increment in theta
                    // positive, so theta stays strictly increasing for the resampling below.
                    np[i] = Math.Max(np[i], 120);
                }

                // integrate the rotation to get a rotational angle
                var offset = 0.0;
                var fn = SignalProcessingFunctionsDT.DivideByConstant(np, 60);
                var dt = SignalProcessingFunctionsDT.ArrayDiff(xTime.ToArray());
                // theta is the running sum of (np/60) times each time step. For example, a
                // constant np of 1200 with 0.01 s steps adds 0.2 per sample.
                var theta = SignalProcessingFunctionsDT.CumSum(SignalProcessingFunctionsDT.ArrayMultiply(fn, dt));

                // resample all arrays to a tachometer sample interval of 1 degree, and an equidistant rotational angle
                var totTheta = Convert.ToInt32(Math.Floor(theta[theta.Length - 1])); // total rotation of spindle in degrees
                // totTheta is floored, so the uniform grid in steps of 1 stops before any final
                // partial step.
                var thetaq = SignalProcessingFunctionsDT.BuildLinearArray(offset, totTheta, 1); // quasianumeric rotational angle

                // Resampling time against theta gives the time at which each whole step of theta
                // is reached. The other signals are then resampled at those times.
                var xTimeq = SignalProcessingFunctionsDT.ResampleArray(xTime.ToArray(), theta, thetaq);
                var npq = SignalProcessingFunctionsDT.ResampleArray(np.ToArray(), xTime.ToArray(), xTimeq);
                var curr_x_fitq = SignalProcessingFunctionsDT.ResampleArray(curr_x_fit.ToArray(), xTime.ToArray(), xTimeq);
                var curr_y_fitq = SignalProcessingFunctionsDT.ResampleArray(curr_y_fit.ToArray(), xTime.ToArray(), xTimeq);

                // building return MachineData
                MachineData machineData = new MachineData();

                for (int i = 0; i < xTimeq.Length; i++)
                {
                    machineData.TimeHistory.Add(xTimeq[i]);
                    machineData.RpmHistory.Add(npq[i]);
                    // Item1 holds the column 28 position and Item2 the column 26 position.
                    machineData.PositionHistory.Add(new Tuple<double, double>(curr_y_fitq[i], curr_x_fitq[i]));
                }

                return machineData;
            }
        }


        public static Tuple<double[], double[], double[]> LoadAndAverageStrain(string cutFileName)
        {
            // Load all .csv box2 files in the specified directory
            var twinDataLocation = "TODO";
            var path = Path.GetDirectoryName(twinDataLocation);
            var mfFiles = Directory.GetFiles(path, cutFileName + "*_box2.csv");

            // Open file and read content
            using (StreamReader sr = new StreamReader(File.OpenRead(mfFiles[0]), Encoding.UTF8))
            {
                List<double> xTime = new List<double>();

                List<double> xStrain0Time = new List<double>();
                List<double> xStrain0 = new List<double>();

                List<double> xStrain1Time = new List<double>();
                List<double> xStrain1 = new List<double>();

                // No header line is skipped; every line is treated as data.
                var line = sr.ReadLine();
                while (line != null)
                {
                    var strsplit = line.Split(';');
                    double y = 0;
                    double.TryParse(strsplit[0], out double xtime);

                    // Each row is time, channel number, then sample values.
                    int.TryParse(strsplit[1], out int chnum);

                    xtime = xtime / 1000;
                    xTime.Add(xtime);
                    for (int i = 2; i < strsplit.Length; i++)
                    {
                        // The row value is the sum of the parsable samples divided by the count of
                        // all sample fields, so unparsable fields count as 0. For example,
                        // "5;0;10;20;x" gives 30/3 = 10.
                        if (double.TryParse(strsplit[i], out double num))
                            y = y + num;
                    }

                    // Rows for other channel numbers add no strain value, but their time stays in
                    // xTime.
                    if (chnum == 0)
                    {
                        xStrain0.Add(y / (strsplit.Length - 2));
                        xStrain0Time.Add(xtime);
                    }
                    else if (chnum == 1)
                    {
                        xStrain1.Add(y / (strsplit.Length - 2));
                        xStrain1Time.Add(xtime);
                    }
                    line = sr.ReadLine();
                }

                var time = xTime.ToArray();

                // Both channels are resampled onto the time of every row, so the three returned
                // arrays have equal length.
                var strain = SignalProcessingFunctionsDT.ResampleArray(xStrain0.ToArray(), xStrain0Time.ToArray(), time);
                var strain2 = SignalProcessingFunctionsDT.ResampleArray(xStrain1.ToArray(), xStrain1Time.ToArray(), time);

                return new Tuple<double[], double[], double[]>(time, strain, strain2);
            }
        }

        /// <summary>
        /// Load acceleration data from box1
        /// </summary>
        /// <param name="cutFileName"></param>
        /// <returns></returns>
        public static Tuple<double[], List<double[]>> LoadAcc(string cutFileName)
        {
            // Load all .csv box1 files in the specified directory
            var twinDataLocation = "TODO";
            var path = Path.GetDirectoryName(twinDataLocation);
            var mfFiles = Directory.GetFiles(path, cutFileName + "*_box1.csv");
            int count = mfFiles.Count();
            if (!count.Equals(0))
            {
                // Open file and read content
                using (StreamReader sr = new StreamReader(File.OpenRead(mfFiles[0]), Encoding.UTF8))
                {
                    List<double> plotList = new List<double>();
                    List<double[]> accs = new List<double[]>();
                    List<double[]> rtnAccs = new List<double[]>();

                    var line = sr.ReadLine();
                    while (line != null)
                    {
                        var accsplit = line.Split(';');

                        // The time field is split at '.'. For example, "1234.5678" gives (1234 +
                        // 5678/10000)/1000 = 1.2345678. A time with no '.' throws
                        // IndexOutOfRangeException.
                        string timestring = accsplit[0].Split('.')[0];
                        string microstring = accsplit[0].Split('.')[1];

                        // x holds every column after the time column, each divided by 1000 below.
                        double[] x = new double[accsplit.Length - 1];

                        double.TryParse(timestring, out double sec);
                        double.TryParse(microstring, out double micro);
                        plotList.Add((sec + micro / 10000) / 1000); // plotList = Time

                        for (int i = 1; i < accsplit.Length; i++)
                        {
                            double.TryParse(accsplit[i], out x[i - 1]); // Retrieve and save accelerations in x
                        }

                        accs.Add(SignalProcessingFunctionsDT.DivideByConstant(x, 1000)); // Acceleration signals in correct value
                        line = sr.ReadLine(); // next line

                    }

                    // Rows are transposed into one array per column, so rtnAccs[c][row] is column
                    // c at that row. Each row must have at least as many columns as the first row.
                    for (int i = 0; i < accs[0].Length; i++)
                    {
                        double[] y = new double[accs.Count];

                        for (int j = 0; j < accs.Count; j++)
                        {
                            var accy = accs[j];
                            y[j] = accy[i];
                        }
                        rtnAccs.Add((y));
                    }
                    var tt = plotList.ToArray();

                    return new Tuple<double[], List<double[]>>(tt, rtnAccs);
                }
            }
            else
            {
                // Null means there is no acceleration file, and LoadOperation then adds no
                // acceleration data.
                return null;
            }
        }



        /// <summary>
        /// Simulate from first profile to the final profile!
        /// </summary>
        /// <param name="machineOperation"></param>
        public static void RunOperation(MachineOperation machineOperation)
        {
            // Every time index is processed in ascending order, so this must run after machineData
            // is filled. An empty history does nothing.
            for (int i = 0; i < machineOperation.machineData.TimeHistory.Count; i++)
            {
                machineOperation.CutFromProfile(i);
            }
        }

        #endregion LoadTwin

    }
}
