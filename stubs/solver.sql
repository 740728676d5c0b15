-- Stand-in for the Solver ERP database (not to be had here): the few tables that the Solver sync reads, with a few sales.
CREATE SCHEMA IF NOT EXISTS solver;

CREATE TABLE IF NOT EXISTS solver.unidad_negocio (
    C_EMPRESA VARCHAR(10),
    C_UNIDAD_NEGOCIO VARCHAR(10),
    NOMBRE VARCHAR(100),
    PRIMARY KEY (C_EMPRESA, C_UNIDAD_NEGOCIO)
);

CREATE TABLE IF NOT EXISTS solver.venta (
    C_EMPRESA VARCHAR(10),
    C_VENTA VARCHAR(20),
    FECHA DATE,
    C_MONEDA VARCHAR(3),
    C_PRODUCTO VARCHAR(20),
    C_UNIDAD_NEGOCIO VARCHAR(10),
    C_CLIENTE VARCHAR(20),
    C_VENDEDOR VARCHAR(20),
    C_ESTABLECIMIENTO VARCHAR(10),
    MODULO VARCHAR(10),
    C_CAJA VARCHAR(10),
    TOTAL NUMERIC(18, 2),
    PRIMARY KEY (C_EMPRESA, C_VENTA)
);

INSERT INTO solver.unidad_negocio VALUES
    ('001', 'UN01', 'Tienda Lima'),
    ('001', 'UN02', 'Tienda Arequipa')
ON CONFLICT DO NOTHING;

INSERT INTO solver.venta VALUES
    ('001', 'V0001', '2026-11-03', 'PEN', 'P001', 'UN01', 'C001', 'VE01', 'E01', 'VTA', 'CJ1', 100.00),
    ('001', 'V0002', '2026-11-15', 'PEN', 'P002', 'UN01', 'C002', 'VE02', 'E01', 'VTA', 'CJ1', 50.50),
    ('001', 'V0003', '2026-11-20', 'PEN', 'P001', 'UN02', 'C001', 'VE01', 'E02', 'VTA', 'CJ2', 200.00),
    ('001', 'V0004', '2026-12-01', 'USD', 'P003', 'UN02', 'C003', 'VE02', 'E02', 'POS', 'CJ2', 30.00)
ON CONFLICT DO NOTHING;
