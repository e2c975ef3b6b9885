/*
 * Holds the program version in one shared instance, and reports "0.0" whenever the stored version
 * is empty.
 */
namespace Janus.ProjectInfo
{
    public class ProjectInfo
    {
        private string _version = "1.1.1";
        public string version 
        { 
            get 
            { 
                if(_version.Length > 0) return _version; 
                else return "0.0"; 
            } 
        }
        
        public static readonly ProjectInfo ProgInfo = new ProjectInfo();
    }
}
