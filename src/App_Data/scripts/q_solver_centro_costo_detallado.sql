SELECT C_UNIDAD_NEGOCIO, DES_UNIDAD_NEGOCIO, C_VENTA, FECHA, C_PRODUCTO, C_CLIENTE, C_VENDEDOR, C_ESTABLECIMIENTO, MODULO, C_CAJA, TOTAL
FROM VENTA_SOLVER
WHERE C_EMPRESA = @c_empresa AND C_MONEDA = @c_moneda
  AND EXTRACT(YEAR FROM FECHA) = @anio AND EXTRACT(MONTH FROM FECHA) BETWEEN @mes AND @mes_fin
  AND (@c_producto = '' OR C_PRODUCTO = @c_producto)
  AND (@c_unidad_negocio = '' OR C_UNIDAD_NEGOCIO = @c_unidad_negocio)
  AND (@c_cliente = '' OR C_CLIENTE = @c_cliente)
  AND (@c_vendedor = '' OR C_VENDEDOR = @c_vendedor)
  AND (@c_establecimiento = '' OR C_ESTABLECIMIENTO = @c_establecimiento)
  AND (@modulo = '' OR MODULO = @modulo)
  AND (@c_caja = '' OR C_CAJA = @c_caja)
ORDER BY C_UNIDAD_NEGOCIO, FECHA, C_VENTA
