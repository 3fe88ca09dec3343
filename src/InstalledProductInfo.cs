/*
 * Holds the Windows Installer properties read for one installed product: ids, cached package
 * paths, install scope and a version split into numbers and rebuilt as a Version, which ToString
 * needs set before it formats everything for the log.
 */
using System;

namespace GoSignUpdater
{
    class InstalledProductInfo
    {
        public string productId;
        public string productName;
        public string productCode;
        public string localPackage;
        public string installSource;
        public string packageName;

        public int versionMajor;
        public int versionMinor;
        public int versionPatch;

        public string versionString;
        public Version version;

        public bool perMachine;

        public override string ToString()
        {
            return string.Format("productId={0}, productName={1}, productCode={2}, localPackage={3}, installSource={4}, version={5}, perMachine={6}",
                productId, productName, productCode, localPackage, installSource, version.ToString(), perMachine);
        }
    }
}
