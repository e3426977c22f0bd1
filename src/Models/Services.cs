/*
 * Wraps a public list of Service entries; Add appends without any duplicate check.
 */
using System.Collections.Generic;

namespace BraviLin.Models
{
    class Services
    {
        public List<Service> all;

        public Services()
        {
            all = new List<Service>();
        }

        public void Add(Service service)
        {
            all.Add(service);
        }
    }

}
