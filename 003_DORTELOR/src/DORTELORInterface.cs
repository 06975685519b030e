/*
 * Declares the members a document component exposes: identity metadata, an icon, an extension and
 * a Panel, then loading, saving and reading seal or signature details by index, plus a SupportLO
 * flag beside a separate set of LO_ methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DORTELOR
{
    public interface DORTELORInterface
    {
        string Id { get; }
        string Name { get; }
        string Version { get; }
        Image Icon { get; }
        string Extension { get; }

        void Init();
        Panel Panel { get; }
        bool LoadDoc(string filePath);
        int GetSealCount();
        bool Save(string nFilePath);
        Dictionary<string, string> GetSignInfo(int index);
        string GetSignList();
        bool SupportLO { get; }
        void LO_Init();
        string LO_Sign(string data);
        string LO_GetCertData();
        Dictionary<string, string> LO_GetSignInfo();
    }
}
