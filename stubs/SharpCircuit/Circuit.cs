// Stand-in for the SharpCircuit simulator library (no package is served): a small modified-nodal-
// analysis simulator with only the members that YEngine_E calls.
using System;
using System.Collections.Generic;

namespace SharpCircuit
{
    public class Circuit
    {
        /// <summary>One pin of an element; Connect joins pins into nodes.</summary>
        public class Lead
        {
            internal readonly CircuitElement elm;
            internal Lead parent;
            internal int node;

            internal Lead(CircuitElement elm)
            {
                this.elm = elm;
                parent = this;
            }

            internal Lead Root()
            {
                Lead l = this;
                while (l.parent != l) l = l.parent = l.parent.parent;
                return l;
            }
        }

        public double timeStep = 5e-6;
        public double time;
        public int circuitMatrixSize;

        readonly List<CircuitElement> elements = new List<CircuitElement>();
        internal bool changed = true;
        int nodes;
        int sources;

        public T Create<T>() where T : CircuitElement, new()
        {
            T elm = new T();
            elm.circuit = this;
            elements.Add(elm);
            changed = true;
            return elm;
        }

        public void Connect(Lead a, Lead b)
        {
            Lead ra = a.Root(), rb = b.Root();
            if (ra != rb) ra.parent = rb;
            changed = true;
        }

        /// <summary>Numbers the nodes and the source currents when the circuit changed since the last call.</summary>
        public void analyze()
        {
            if (!changed) return;
            changed = false;
            var number = new Dictionary<Lead, int>();
            foreach (CircuitElement e in elements)
                if (e is Ground) number[e.leads[0].Root()] = 0;
            nodes = 1;
            foreach (CircuitElement e in elements)
                foreach (Lead l in e.leads)
                {
                    Lead r = l.Root();
                    if (!number.TryGetValue(r, out int n)) number[r] = n = nodes++;
                    l.node = n;
                }
            // A group of nodes that no conducting path joins to ground gets its first node grounded.
            var group = new int[nodes];
            // A floating group is tied straight to ground here by renumbering its node to 0, where
            // SharpCircuit instead stamps a large resistor from such a node to ground.
            for (int i = 0; i < nodes; i++) group[i] = i;
            foreach (CircuitElement e in elements)
                if (e.Conducts())
                    for (int k = 1; k < e.leads.Length; k++)
                        Join(group, e.leads[0].node, e.leads[k].node);
            var tied = new HashSet<int> { Find(group, 0) };
            var renumber = new int[nodes];
            int free = 1;
            for (int i = 1; i < nodes; i++)
                renumber[i] = tied.Add(Find(group, i)) ? 0 : free++;
            foreach (CircuitElement e in elements)
                foreach (Lead l in e.leads) l.node = renumber[l.node];
            nodes = free;
            sources = 0;
            foreach (CircuitElement e in elements)
                if (e is VoltageElm v) v.row = nodes - 1 + sources++;
            circuitMatrixSize = nodes - 1 + sources;
        }

        static int Find(int[] g, int i)
        {
            while (g[i] != i) i = g[i] = g[g[i]];
            return i;
        }

        static void Join(int[] g, int a, int b)
        {
            a = Find(g, a);
            b = Find(g, b);
            if (a < b) g[b] = a; else g[a] = b;
        }

        public void doTicks(int ticks)
        {
            for (int t = 0; t < ticks; t++)
            {
                analyze();
                int n = circuitMatrixSize;
                var m = new Matrix(n);
                foreach (CircuitElement e in elements) e.stamp(m);
                for (int i = 0; i < nodes - 1; i++) m.a[i, i] += 1e-18;
                // Each tick solves one linear system once, with no sub-iterations, unlike
                // SharpCircuit, which repeats the solve until nonlinear elements converge.
                double[] x = m.Solve();
                foreach (CircuitElement e in elements)
                {
                    for (int k = 0; k < e.leads.Length; k++)
                        e.lead_volt[k] = e.leads[k].node == 0 ? 0 : x[e.leads[k].node - 1];
                    e.calculateCurrent(x);
                }
                time += timeStep;
            }
        }
    }

    /// <summary>The system G·x = b of one time step; node 0 is ground and has no row.</summary>
    public class Matrix
    {
        internal readonly double[,] a;
        internal readonly double[] b;

        internal Matrix(int n)
        {
            a = new double[n, n];
            b = new double[n];
        }

        internal void Conductance(int n0, int n1, double g)
        {
            if (n0 > 0) a[n0 - 1, n0 - 1] += g;
            if (n1 > 0) a[n1 - 1, n1 - 1] += g;
            if (n0 > 0 && n1 > 0)
            {
                a[n0 - 1, n1 - 1] -= g;
                a[n1 - 1, n0 - 1] -= g;
            }
        }

        /// <summary>A current i flowing inside the element from n0 to n1.</summary>
        internal void Current(int n0, int n1, double i)
        {
            if (n0 > 0) b[n0 - 1] -= i;
            if (n1 > 0) b[n1 - 1] += i;
        }

        /// <summary>V(n0) − V(n1) = v, with the source current (from n0 to n1 inside) as unknown of row.</summary>
        internal void Voltage(int n0, int n1, int row, double v)
        {
            if (n0 > 0) { a[n0 - 1, row] += 1; a[row, n0 - 1] += 1; }
            if (n1 > 0) { a[n1 - 1, row] -= 1; a[row, n1 - 1] -= 1; }
            b[row] += v;
        }

        internal double[] Solve()
        {
            int n = b.Length;
            var x = (double[])b.Clone();
            var m = (double[,])a.Clone();
            for (int c = 0; c < n; c++)
            {
                int p = c;
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[p, c])) p = r;
                if (p != c)
                {
                    for (int k = 0; k < n; k++) (m[c, k], m[p, k]) = (m[p, k], m[c, k]);
                    (x[c], x[p]) = (x[p], x[c]);
                }
                if (m[c, c] == 0) continue;
                for (int r = c + 1; r < n; r++)
                {
                    double f = m[r, c] / m[c, c];
                    if (f == 0) continue;
                    for (int k = c; k < n; k++) m[r, k] -= f * m[c, k];
                    x[r] -= f * x[c];
                }
            }
            for (int c = n - 1; c >= 0; c--)
            {
                double s = x[c];
                for (int k = c + 1; k < n; k++) s -= m[c, k] * x[k];
                // A zero pivot gives 0 for that unknown here, where SharpCircuit stops with a
                // singular-matrix error instead of solving.
                x[c] = m[c, c] == 0 ? 0 : s / m[c, c];
            }
            return x;
        }
    }
}
