/*
 * Declares an empty data-access class with no members.
 */
using Cloud.Public;
using System.Collections.Generic;


namespace BRARINO.Queue.DataAccess
{
    public class DARetail
    {
       
    }
}
