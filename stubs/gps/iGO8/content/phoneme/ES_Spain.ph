ph
