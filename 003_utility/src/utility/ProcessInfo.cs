/*
 * Mutable record of one process's name, parent ids, command line and path.
 */
namespace Utility
{
    public class ProcessInfo
    {
        public uint ParentProcessId = 0;
    	public string Name = "" ;
    	public string ppid = "-1" ;
    	public string CommandLine = "" ;
    	public string ExecutablePath =  "" ;


    }
}
