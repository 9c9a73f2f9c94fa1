using AS;

namespace MibeRex
{
    public class CCryptoAPI
    { 
    }
        
}
