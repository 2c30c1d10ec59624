/*
 * Holds the settings for spreading work over several printers: an on switch, the selection
 * algorithm, whether one printer may be picked more than once, and a list of printer names each
 * paired with an optional settings blob. Get and Set store the scalars and names under keys built
 * from the field names. Each printer's blob goes in its own entry Devmode_i, and only when
 * savePrinterSettings is set. The printers list is readonly, so Clear, Assign and Get empty and
 * refill it rather than replace it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
    public class Tp_PrinterLoadBalancing : Tp_Base
    {
        public bool enabled;
        public enum Algorithm
        {
            /// <summary>
            /// These values are stored as integers, so the explicit numbers must not change if
            /// saved settings are to keep their meaning.
            /// </summary>
            RoundRobin = 0, LeastLoadedPrinter = 1, Random = 2, LeastLoadedPrinter_pjobs = 3
        }
        public Algorithm algorithm = Algorithm.LeastLoadedPrinter;
        public bool allowTheSamePrinterMultipleSelect = false;

        public bool savePrinterSettings;

        public readonly List<Tuple<string, byte[]>> printers = new List<Tuple<string, byte[]>>();

        #region ctors

        public Tp_PrinterLoadBalancing() : base() {  }
        public Tp_PrinterLoadBalancing(Tp_PrinterLoadBalancing rhs) => Assign(rhs);

        public virtual void Clear()
        {
            enabled = false;
            algorithm = Algorithm.LeastLoadedPrinter;
            allowTheSamePrinterMultipleSelect = false;
            savePrinterSettings = false;

            printers.Clear();
        }

        public void Assign(Tp_PrinterLoadBalancing rhs)
        {
            Clear();
            enabled   = rhs.enabled;
            algorithm = rhs.algorithm;
            allowTheSamePrinterMultipleSelect = rhs.allowTheSamePrinterMultipleSelect;
            savePrinterSettings = rhs.savePrinterSettings;

            // Each blob is copied with ToArray so the two objects never share a byte array, and a
            // null blob stays null.
            if (!rhs.printers.IsNullOrEmpty())
            {
                foreach (var pr in rhs.printers)
                {
                    printers.Add(Tuple.Create(pr.Item1, pr.Item2?.ToArray() ?? null));
                }
            }
        }

        #endregion
        #region Static methods

        public static Tp_PrinterLoadBalancing FromIni(IniFile ini, string section)
        {
            Tp_PrinterLoadBalancing rec = new Tp_PrinterLoadBalancing();
            rec.Get(ini, section);
            return rec;
        }

        #endregion

        #region Ini file access

        public override void Get(IniFile ini, string section, string name = "")
        {
            enabled   = ini.GetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("enabled"), false);
            algorithm = (Algorithm)ini.GetInt(section, Utils.StringExtensions.CapitalizeFirstLetter("algorithm"), (int)Algorithm.LeastLoadedPrinter);
            allowTheSamePrinterMultipleSelect = ini.GetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("allowTheSamePrinterMultipleSelect"), false);
            // savePrinterSettings must be read before the list below, since it decides whether any
            // Devmode blobs are loaded.
            savePrinterSettings = ini.GetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("savePrinterSettings"), false);

            printers.Clear();
            var lst = ini.GetStringList(section, Utils.StringExtensions.CapitalizeFirstLetter("printers"));
            if (!lst.IsNullOrEmpty())
            {
                for (int i = 0; i < lst.Count; i++)
                {
                    // The blob for the printer at index i comes from Devmode_i, so names and blobs
                    // are paired by position. With savePrinterSettings false, every blob is null.
                    printers.Add(
                        Tuple.Create(lst[i], 
                            savePrinterSettings 
                                ? ini.GetBlobRef(section, $"Devmode_{i}")
                                : null
                        )
                    );
                }
            }
        }

        public override void Set(IniFile ini, string section, string name = "")
        {
            ini.SetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("enabled"), enabled);
            ini.SetInt(section, Utils.StringExtensions.CapitalizeFirstLetter("algorithm"), (int)algorithm);
            ini.SetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("allowTheSamePrinterMultipleSelect"), allowTheSamePrinterMultipleSelect);
            ini.SetBool(section, Utils.StringExtensions.CapitalizeFirstLetter("savePrinterSettings"), savePrinterSettings);

            // The whole list entry is removed first so that a shorter list does not leave old
            // indexed names behind.
            ini.RemoveEntry(section, Utils.StringExtensions.CapitalizeFirstLetter("printers"));
            for (int i = 0; i < printers.Count; i++)
            {
                ini.SetString(section, Utils.StringExtensions.CapitalizeFirstLetter("printers"), printers[i].Item1, i);
                /// Saved if they exists
                ini.RemoveEntry(section, $"Devmode_{i}");
                if (savePrinterSettings)
                {
                    ini.SetBlob(section, $"Devmode_{i}", printers[i].Item2);
                }
            }
        }

        #endregion

    } // class

} // namespace
