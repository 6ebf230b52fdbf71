/*
 * Holds a printer status snapshot as plain public fields. Status starts at -1 and isNotErrors at
 * true until a caller assigns them.
 */
namespace Printers {
    public class TSC_AdvancedStatus   {
       public int Status =-1;
       public bool isNotErrors=true;
       public bool isBufferFull;
       public int LabelsInBuffer;
       public bool isErrorPaper;
       public bool isErrorPause;
       public bool isErrorComplete;
       public bool isPrinting;
       public int GlobalCount;
       public int Step;
    
    
    }
}
