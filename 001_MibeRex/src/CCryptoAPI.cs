
/*
 * Declares CCryptoAPI, a public class with no fields or methods.
 */
namespace MibeRex
{
    public class CCryptoAPI
    { 
    }
        
}
