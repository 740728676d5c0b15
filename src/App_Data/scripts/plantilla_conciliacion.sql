SELECT CURRENT_DATE AS fecha, 'Descripción del movimiento' AS descripcion, 0.00 AS monto
