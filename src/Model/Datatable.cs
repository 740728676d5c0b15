/*
 * Carries one page of tabular results: a draw counter, total and filtered record counts, the rows
 * as an untyped object, and error messages. It is a plain holder with no logic, and two further
 * counts, total and totalrecords, sit beside the others.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace services.mvc.api.Model
{
    public class Datatable
    {
        /// <summary>
        /// draw starts at 1 and errors starts as an empty list, so a fresh instance never exposes a
        /// null error list.
        /// </summary>
        private int _draw = 1;
        private int _recordsTotal;
        private int _recordsFiltered;
        private object _data;
        private List<String> _errors = new List<String>();

        public int draw
        {
            get { return _draw; }
            set { _draw = value; }
        }
        public int recordsTotal
        {
            get { return _recordsTotal; }
            set { _recordsTotal = value; }
        }
        public int recordsFiltered
        {
            get { return _recordsFiltered; }
            set { _recordsFiltered = value; }
        }
        public object data
        {
            get { return _data; }
            set { _data = value; }
        }
        public List<String> errors
        {
            get { return _errors; }
            set { _errors = value; }
        }

        private int _total;
        public int total { get { return _total; } set { _total = value; } }

        private int _totalrecords;
        public int totalrecords { get { return _totalrecords; } set { _totalrecords = value; } }
    }
}
