/*
 * Reports the folder or file name of the assembly that calls it, and of the assembly containing
 * Sistema itself.
 */
using System.IO;
using System.Reflection;

namespace Funcion
{
    public class Sistema
    {
        public Sistema()
        {
        }

        public string AppPath(bool backSlash = false)
        {
            // GetCallingAssembly gives the assembly whose method called AppPath, whereas DLLPath
            // uses the assembly containing Sistema. When the caller is in that same assembly, both
            // return the same folder.
            string path = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            if (backSlash)
                path += @"\";
            return path;
        }

        public string AppExeName(bool fullPath = false)
        {
            string path = Assembly.GetCallingAssembly().Location;
            // FileInfo.Name yields only the file name with its extension, while FullName yields
            // the absolute path.
            FileInfo fileInfo = new FileInfo(path);
            if (fullPath)
                path = fileInfo.FullName;
            else
            {
                path = fileInfo.Name;
            }

            return path;
        }

        public string DLLPath(bool backSlash = false)
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (backSlash)
                path += @"\";
            return path;
        }

        public string DLLName(bool fullPath = false)
        {
            string path = Assembly.GetExecutingAssembly().Location;
            FileInfo fileInfo = new FileInfo(path);
            if (fullPath)
                path = fileInfo.FullName;
            else
            {
                path = fileInfo.Name;
            }

            return path;
        }
    }
}
